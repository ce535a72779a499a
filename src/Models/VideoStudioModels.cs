/*
 * Request shapes for the video studio's actions: motion elements, brand assets, asset listing,
 * templates, render requests, topic subscription, and the models for claiming, reporting progress
 * on, completing and failing a render job. Every field is a string, a JsonElement or a nullable
 * number or flag, so a property missing from the payload stays null instead of looking like zero
 * or false. Identifiers are carried as plain strings here, not as Guids.
 */
using System;
using System.Text.Json;

namespace Dorravel.Workspace.App.VideoStudio.Models
{
    /// <summary>
    /// Nothing in this class checks that exactly one of BrandKitId and ProjectId is set.
    /// </summary>
    public class SaveMotionElementModel
    {
        public string Id { get; set; }
        public string BrandKitId { get; set; }      // brand (Branded Element) scope
        public string ProjectId { get; set; }       // project scope
        public string Name { get; set; }
        public string Type { get; set; }            // glow | text | shape | logo-mark | logo-lockup | frame | transition
        /// <summary>
        /// Props, In and Out hold arbitrary JSON unparsed; their names match entries in
        /// JsonColumns.All.
        /// </summary>
        public JsonElement? Props { get; set; }
        public JsonElement? In { get; set; }
        public JsonElement? Out { get; set; }
        /// <summary>
        /// Duration is a double, while Width and Height are ints; null means the value was not
        /// supplied.
        /// </summary>
        public double? Duration { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
    }

    public class AssetIdModel
    {
        public string AssetId { get; set; }
    }

    public class UpdateBrandAssetModel
    {
        public string AssetId { get; set; }
        public string FileName { get; set; }
        public string LogoType { get; set; }        // mark | lockup | wordmark | icon
        public string LogoTone { get; set; }        // dark | light | mono
    }

    public class ListAssetsModel
    {
        public string ProjectId { get; set; }
        public string Kind { get; set; }
        public bool? IncludeVoice { get; set; }
    }

    public class CreateProjectFromTemplateModel
    {
        public string TemplateId { get; set; }
        public string Name { get; set; }
        public string BrandKitId { get; set; }
        public string Format { get; set; }
    }

    public class SaveAsTemplateModel
    {
        public string ProjectId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string TemplateId { get; set; }      // omit to save as a new template
    }

    public class RequestRenderModel
    {
        public string ProjectId { get; set; }
        public string Kind { get; set; }            // video | still | gif
        public double? At { get; set; }             // frame capture time for still/gif
    }

    public class RenderIdModel
    {
        public string RenderId { get; set; }
    }

    public class ListRendersModel
    {
        public string ProjectId { get; set; }
        /// <summary>
        /// Limit is nullable, so an absent limit stays null rather than becoming 0.
        /// </summary>
        public int? Limit { get; set; }
    }

    public class SubscribeModel
    {
        public string Topic { get; set; }
    }

    public class ClaimRenderJobModel
    {
        public string Worker { get; set; }
    }

    /// <summary>
    /// FramesDone, FramesTotal and Progress are all optional, so a report may carry any mix of
    /// them.
    /// </summary>
    public class ReportRenderProgressModel
    {
        public string JobId { get; set; }
        public string Worker { get; set; }
        public string Step { get; set; }
        public int? FramesDone { get; set; }
        public int? FramesTotal { get; set; }
        public int? Progress { get; set; }
    }

    public class CompleteRenderJobModel
    {
        public string JobId { get; set; }
        public string Worker { get; set; }
        /// <summary>
        /// The output and poster arrive as base64 text inside the payload itself, and LogTail is
        /// optional text.
        /// </summary>
        public string OutputBase64 { get; set; }
        public string PosterBase64 { get; set; }
        public double? DurationSeconds { get; set; }
        public string LogTail { get; set; }
    }

    public class FailRenderJobModel
    {
        public string JobId { get; set; }
        public string Worker { get; set; }
        public string Step { get; set; }
        public string Error { get; set; }
        public string LogTail { get; set; }
        /// <summary>
        /// Retryable is nullable, so an absent flag can be told apart from an explicit false.
        /// </summary>
        public bool? Retryable { get; set; }
    }
}
