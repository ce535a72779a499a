/*
 * Checks the app's lifecycle: installing its collections and their information, loading and job
 * registration, an update step that backfills organizations, the three uninstall phases, and the
 * schema upgrade that runs before the first command in a process. Tests call the host's database
 * actions and the app's entry points directly, and one resets a private static field by reflection
 * so the upgrade runs again.
 */
using System.Reflection;
using Dorravel.Workspace.Abstractions.Core;
using Dorravel.Workspace.App.VideoStudio;
using Dorravel.Workspace.App.VideoStudio.Constants;

namespace VideoStudio.Tests;

public class LifecycleTests
{
    /// <summary>Inserts a collection's information from its definition file, as Install does.</summary>
    private static Task<APIResult> InsertInformation(Studio studio, string name) =>
        studio.Host.RunAction(new() { Action = Actions.Get().Provider().Database().InsertCollectionInformation, Data = new InsertCollectionInformationModel { CollectionDefinition = studio.Host.ReadFileFromInstallation(name + ".json") } });

    [Fact]
    public async Task Install_creates_every_collection_and_its_information()
    {
        var studio = await Studio.Start();
        var database = Actions.Get().Provider().Database();
        // Studio.Start has already installed everything, so creating each collection or its
        // information again must report COLLECTION_ALREADY_EXISTS.
        foreach (var name in VideoStudioCollections.InstallOrder)
        {
            var created = await studio.Host.RunAction(new() { Action = database.CreateCollectionUsingDefinitionFileObject, Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = studio.Host.ReadFileFromInstallation(name + ".json") } });
            Assert.Equal("COLLECTION_ALREADY_EXISTS", created.ErrorCode);
            var information = await InsertInformation(studio, name);
            Assert.Equal("COLLECTION_ALREADY_EXISTS", information.ErrorCode);
        }
        // Pins the size of the install list, so adding or dropping a collection fails here until
        // the count is changed.
        Assert.Equal(14, VideoStudioCollections.InstallOrder.Count);
    }

    [Fact]
    public async Task Load_reports_loaded_and_registers_both_recurring_jobs()
    {
        var studio = await Studio.Start();
        Assert.Equal("HWS_COMPONENT_LOADED", studio.App.Status!.Message);
        // The app registers its jobs once a process, ten seconds after the first instance starts.
        var jobs = Studio.First!.Host.Jobs;
        // Polls every 100 ms for up to 300 rounds, about 30 seconds, until both jobs appear on the
        // first instance's host.
        for (var waited = 0; jobs.Registered.Count < 2 && waited < 300; waited++) await Task.Delay(100);
        // Cron expressions: the voice job runs every five minutes, the render sweep every minute.
        Assert.Equal("*/5 * * * *", jobs.Registered["HWS_APP_VIDEO_STUDIO_VOICE"]);
        Assert.Equal("* * * * *", jobs.Registered["HWS_APP_VIDEO_STUDIO_RENDER_SWEEP"]);
    }

    [Fact]
    public async Task InstallUpdate_to_0_0_4_backfills_the_workspace_organization()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        var kit = await studio.Kit();
        // Clearing Organization on a project and a kit gives the update rows to backfill.
        await studio.Patch("PROJECTS", project, new() { ["Organization"] = null });
        await studio.Patch("BRAND_KITS", kit, new() { ["Organization"] = null });

        var result = await studio.App.InstallUpdate(studio.Host, "0.0.3", "0.0.4");

        Assert.True(result.Success);
        // Both rows must end up holding the workspace organization's id.
        var organization = studio.Host.Directory.WorkspaceOrganization.ToString();
        Assert.Equal(organization, (await studio.Rows("PROJECTS", "Id", project))[0].GetProperty("Organization").ToString());
        Assert.Equal(organization, (await studio.Rows("BRAND_KITS", "Id", kit))[0].GetProperty("Organization").ToString());
    }

    [Fact]
    public async Task UnInstall_removes_information_then_collections_children_first()
    {
        var studio = await Studio.Start();
        var database = Actions.Get().Provider().Database();
        // The phases run in order: pre, main, then post.
        Assert.Equal("HWS_PRE_UN_INSTALLED", (await studio.App.UnInstall(HWSUnInstallationPhase.PRE_UN_INSTALLATION, studio.Host)).Message);
        Assert.True((await studio.App.UnInstall(HWSUnInstallationPhase.UN_INSTALLATION, studio.Host)).Success);
        Assert.True((await studio.App.UnInstall(HWSUnInstallationPhase.POST_UN_INSTALLATION, studio.Host)).Success);
        foreach (var name in VideoStudioCollections.UninstallOrder)
        {
            // The information can be inserted anew, and the collection itself is gone.
            Assert.True((await InsertInformation(studio, name)).Success);
            // GetRecords on each name reports COLLECTION_NOT_FOUND, since the collection was
            // dropped.
            Assert.Equal("COLLECTION_NOT_FOUND", (await studio.Host.RunAction(new() { Action = database.GetRecords, Data = new GetRecordsModel { Collection = name, Parameters = new() } })).ErrorCode);
        }
        // Running the post phase a second time fails and names GlossaryTerms as the collection it
        // could not find.
        var again = await studio.App.UnInstall(HWSUnInstallationPhase.POST_UN_INSTALLATION, studio.Host);
        Assert.Equal("COLLECTION_NOT_FOUND", again.ErrorCode);
        Assert.Equal(VideoStudioCollections.GlossaryTerms, again.AdditionalErrorInformation);
    }

    [Fact]
    public async Task A_command_first_upgrades_the_schema_creating_a_missing_collection_and_column()
    {
        var studio = await Studio.Start();
        var database = Actions.Get().Provider().Database();
        // Glossaries is dropped and Scenes replaced by a definition with only Project, so the
        // upgrade must restore both a whole collection and missing columns.
        await studio.Host.RunAction(new() { Action = database.DeleteCollection, Data = new DeleteCollectionModel { Collection = VideoStudioCollections.Glossaries } });
        await studio.Host.RunAction(new() { Action = database.DeleteCollection, Data = new DeleteCollectionModel { Collection = VideoStudioCollections.Scenes } });
        await studio.Host.RunAction(new() { Action = database.CreateCollectionUsingDefinitionFileObject, Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = """{ "Name": "HWS_APP_VIDEO_STUDIO_SCENES", "Attributes": [ { "Name": "Project", "DataType": "Identifier" } ] }""" } });
        // The upgrade runs once a process; this host's turn comes with a fresh one.
        typeof(VideoStudioApp).GetField("_schemaEnsured", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);

        // ProjectWithScene writes scene names and durations, which works only once the missing
        // columns exist again.
        var (project, timeline) = await studio.ProjectWithScene();

        // The timeline Duration of 4 and the stored scene name Intro show the restored Scenes
        // columns in use.
        Assert.Equal(4, timeline.GetProperty("Duration").GetDouble());
        // Saving a glossary shows the dropped collection was created again.
        Assert.True((await studio.Ok("maya", "SaveGlossary", new { Name = "Terms" })).Success);
        Assert.Equal("Intro", (await studio.Rows("SCENES", "Project", project))[0].GetProperty("Name").GetString());
    }

    [Theory]
    [InlineData("ManageProjects")]
    [InlineData("RenderPolicy")]
    public async Task Policy_commands_answer_loaded(string command)
    {
        // Both policy commands answer with no user signed in.
        var studio = await Studio.Start();
        Assert.Equal("HWS_COMPONENT_LOADED", (await studio.Ok(null, command)).Message);
    }
}
