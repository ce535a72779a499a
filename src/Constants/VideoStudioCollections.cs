/*
 * Central names and fixed values for the video studio: the storage collection names with the order
 * to create and drop them, the definition file name for each collection, the set of columns that
 * hold JSON documents, the invite lifetime, and the supported video formats with their canvas
 * sizes and frame rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dorravel.Workspace.App.VideoStudio.Constants
{
    public static class VideoStudioCollections
    {
        public const string BrandKits = "HWS_APP_VIDEO_STUDIO_BRAND_KITS";
        public const string Projects = "HWS_APP_VIDEO_STUDIO_PROJECTS";
        public const string ProjectUsers = "HWS_APP_VIDEO_STUDIO_PROJECT_USERS";
        public const string ProjectInvites = "HWS_APP_VIDEO_STUDIO_PROJECT_INVITES";
        public const string Assets = "HWS_APP_VIDEO_STUDIO_ASSETS";
        public const string Scenes = "HWS_APP_VIDEO_STUDIO_SCENES";
        public const string Clips = "HWS_APP_VIDEO_STUDIO_CLIPS";
        public const string VoiceLines = "HWS_APP_VIDEO_STUDIO_VOICE_LINES";
        public const string Templates = "HWS_APP_VIDEO_STUDIO_TEMPLATES";
        public const string RenderJobs = "HWS_APP_VIDEO_STUDIO_RENDER_JOBS";
        public const string AuditLog = "HWS_APP_VIDEO_STUDIO_AUDIT_LOG";
        public const string MotionElements = "HWS_APP_VIDEO_STUDIO_MOTION_ELEMENTS";
        public const string Glossaries = "HWS_APP_VIDEO_STUDIO_GLOSSARIES";
        public const string GlossaryTerms = "HWS_APP_VIDEO_STUDIO_GLOSSARY_TERMS";

        // Parents before children.
        public static readonly IReadOnlyList<string> InstallOrder = new[]
        {
            BrandKits, Projects, ProjectUsers, ProjectInvites, Assets, Scenes, Clips,
            VoiceLines, Templates, RenderJobs, AuditLog, MotionElements,
            Glossaries, GlossaryTerms
        };

        /// <summary>
        /// Built from InstallOrder, so it keeps the same order; for example, Projects maps to
        /// "HWS_APP_VIDEO_STUDIO_PROJECTS.json". Static initialisers run top to bottom, so
        /// InstallOrder must stay declared above this field and above UninstallOrder.
        /// </summary>
        public static readonly IReadOnlyList<string> DefinitionFiles = InstallOrder.Select(name => name + ".json").ToList();

        /// <summary>
        /// Reversed copy of InstallOrder, so GlossaryTerms is removed first and BrandKits last,
        /// dropping children before the parents they depend on.
        /// </summary>
        public static readonly IReadOnlyList<string> UninstallOrder = InstallOrder.Reverse().ToList();
    }

    /// <summary>
    /// The set compares with OrdinalIgnoreCase, so "colors" or "COLORS" both match "Colors".
    /// </summary>
    public static class JsonColumns
    {
        // Columns whose content is a JSON document.
        public static readonly HashSet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Colors", "Fonts", "Palette", "Typography", "Foundations",
            "Pronunciations", "Translations", "Background", "Music", "Props", "In", "Out",
            "Snapshot", "Before", "After"
        };
    }

    /// <summary>
    /// Lifetime of a project collaborator invite.
    /// </summary>
    public static class VideoStudioInvites
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    }

    public static class VideoFormats
    {
        public const string Vertical = "9x16";
        public const string Landscape = "16x9";
        public const string Square = "1x1";

        public const int DefaultFps = 30;

        /// <summary>
        /// Width and height in pixels for each format key; for example, Vertical ("9x16") gives
        /// 1080 wide by 1920 tall. A key not listed here has no entry.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, (int Width, int Height)> Canvas = new Dictionary<string, (int, int)>
        {
            [Vertical] = (1080, 1920),
            [Landscape] = (1920, 1080),
            [Square] = (1080, 1080)
        };

        /// <summary>
        /// DefaultFps (30) is one of these values.
        /// </summary>
        public static readonly int[] AllowedFps = { 24, 25, 30, 50, 60 };
    }
}
