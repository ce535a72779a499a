/*
 * Covers the project commands: listing and loading by role, creating and updating with version
 * checks, duplication, soft deletion, locking, membership, invitations and the user directory.
 * maya manages, mark is granted projects as a member, and otto and rita are refused in different
 * ways. Tests build data through Studio helpers and Ok, read refusals from Call, and look at
 * stored rows with Rows.
 */
using System.Text.Json;

namespace VideoStudio.Tests;

public class ProjectTests
{
    /// <summary>
    /// Takes the project names from a ListProjects reply, in reply order.
    /// </summary>
    private static List<string> Names(Reply reply) => reply["Projects"].EnumerateArray().Select(p => p.GetProperty("Name").GetString()!).ToList();

    [Fact]
    public async Task ListProjects_shows_a_manager_the_organization_and_a_member_only_granted_ones()
    {
        var studio = await Studio.Start();
        var granted = await studio.Project("Granted");
        await studio.Project("Private");
        // Only Granted is shared with mark; Private stays with maya.
        await studio.Grant(granted, "mark");

        var manager = await studio.Ok("maya", "ListProjects");
        var member = await studio.Ok("mark", "ListProjects");
        var outsider = await studio.Ok("otto", "ListProjects");

        // The manager sees both projects, the later-made Private first.
        Assert.Equal(new[] { "Private", "Granted" }, Names(manager));
        Assert.True(manager["CanManage"].GetBoolean());
        Assert.Equal(new[] { "Granted" }, Names(member));
        Assert.False(member["CanManage"].GetBoolean());
        // otto gets an empty list rather than an error.
        Assert.Empty(Names(outsider));
    }

    [Fact]
    public async Task GetProject_hydrates_the_editor_and_shows_the_roster_to_a_manager_only()
    {
        var studio = await Studio.Start();
        var (project, _) = await studio.ProjectWithScene();
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Hi there" } } });
        await studio.Grant(project, "mark");
        await studio.Ok("maya", "InviteProjectMember", new { ProjectId = project, Email = "new@studio.test" });

        var manager = await studio.Ok("maya", "GetProject", new { ProjectId = project });
        var member = await studio.Ok("mark", "GetProject", new { ProjectId = project });

        // ProjectWithScene gives one scene whose first clip is a text clip.
        Assert.Equal("text", manager["Scenes"][0].GetProperty("Clips")[0].GetProperty("Type").GetString());
        // The voice line added here is already READY when read back.
        Assert.Equal("READY", manager["VoiceLines"][0].GetProperty("Status").GetString());
        // Members shows mark through his grant, and Invites the pending address.
        Assert.Equal("mark@studio.test", manager["Members"][0].GetProperty("Email").GetString());
        Assert.Equal("new@studio.test", manager["Invites"][0].GetProperty("Email").GetString());
        // A member's view lacks the Members property altogether, not just its entries.
        Assert.False(member.Data.TryGetProperty("Members", out _));
        Assert.Equal("Launch", member["Name"].GetString());
        // The refusals differ: otto is told the project does not exist, while rita is told she may
        // not open it.
        Assert.Equal("NOT_FOUND", (await studio.Call("otto", "GetProject", new { ProjectId = project })).Code);
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("rita", "GetProject", new { ProjectId = project })).Code);
    }

    [Fact]
    public async Task SaveProject_without_id_creates_from_its_fields_and_the_kit()
    {
        var studio = await Studio.Start();
        var kit = await studio.Kit("Acme");
        // The name is sent with spaces around it, the format as 16:9, plus a kit and a music
        // preset; voice and background are left out.
        var id = (await studio.Ok("maya", "SaveProject", new { Name = " Promo ", Format = "16:9", Fps = 25, BrandKitId = kit, Music = new { preset = "ambient-pulse" } })).Id;

        var project = await studio.Ok("maya", "GetProject", new { ProjectId = id });

        Assert.Equal("Promo", project["Name"].GetString());
        // The 16:9 format gives a width of 1920.
        Assert.Equal(1920, project["Width"].GetInt32());
        Assert.Equal(25, project["Fps"].GetInt32());
        // Voice and Background were not sent, so they come back as en-US-Ava and the gradient
        // preset.
        Assert.Equal("en-US-Ava", project["Voice"].GetString());
        Assert.Equal("gradient", project["Background"].GetProperty("preset").GetString());
        Assert.Equal("ambient-pulse", project["Music"].GetProperty("preset").GetString());
        Assert.Equal(kit, project["BrandKit"].GetProperty("Id").GetString());
        // A new project starts at Version 1.
        Assert.Equal(1, project["Version"].GetInt32());
    }

    /// <summary>
    /// Each row breaks one rule: a name that is blank after trimming counts as missing, an unknown
    /// template id is NOT_FOUND, a member may not create, and no user is NOT_SIGNED_IN.
    /// </summary>
    [Theory]
    [InlineData("maya", "{\"Name\":\" \"}", "REQUIRED_FIELD_MISSING")]
    [InlineData("maya", "{\"Name\":\"X\",\"Format\":\"4x3\"}", "DATA_NOT_VALID")]
    [InlineData("maya", "{\"Name\":\"X\",\"Fps\":29}", "DATA_NOT_VALID")]
    [InlineData("maya", "{\"Name\":\"X\",\"Background\":[1]}", "DATA_NOT_VALID")]
    [InlineData("maya", "{\"Name\":\"X\",\"TemplateId\":\"5d0c6f0e-0000-4000-8000-000000000001\"}", "NOT_FOUND")]
    [InlineData("mark", "{\"Name\":\"X\"}", "PROJECT_ACCESS_DENIED")]
    [InlineData(null, "{\"Name\":\"X\"}", "NOT_SIGNED_IN")]
    public async Task SaveProject_refuses_a_create_that_breaks_a_rule(string? user, string payload, string code)
    {
        var studio = await Studio.Start();
        Assert.Equal(code, (await studio.Call(user, "SaveProject", JsonSerializer.Deserialize<JsonElement>(payload))).Code);
    }

    [Fact]
    public async Task SaveProject_with_id_updates_checks_the_version_and_bumps_it()
    {
        var studio = await Studio.Start();
        var id = await studio.Project();
        await studio.Grant(id, "mark");

        // mark saves with the current version 1, and the save raises it to 2.
        var saved = await studio.Ok("mark", "SaveProject", new { Id = id, Version = 1, Name = "Renamed", Format = "1x1" });
        // Sending the old version again fails, and Detail carries the current version, 2.
        var stale = await studio.Call("mark", "SaveProject", new { Id = id, Version = 1, Name = "Again" });
        // Retiring with IsActive false is refused to a member; maya may do it, which raises the
        // version to 3.
        var retire = await studio.Call("mark", "SaveProject", new { Id = id, IsActive = false });
        var retired = await studio.Ok("maya", "SaveProject", new { Id = id, IsActive = false });
        // A save with only Id and no Version skips the version check, changes nothing and leaves
        // the version at 3.
        var unchanged = await studio.Ok("maya", "SaveProject", new { Id = id });

        Assert.Equal(2, saved["Version"].GetInt32());
        Assert.Equal(("VERSION_CONFLICT", "2"), (stale.Code, stale.Detail));
        Assert.Equal("PROJECT_ACCESS_DENIED", retire.Code);
        Assert.Equal(3, retired["Version"].GetInt32());
        Assert.Equal(3, unchanged["Version"].GetInt32());
        var project = await studio.Ok("maya", "GetProject", new { ProjectId = id });
        // The 1x1 format gives a height of 1080, and both the rename and the retirement are
        // stored.
        Assert.Equal(("Renamed", 1080, false), (project["Name"].GetString(), project["Height"].GetInt32(), project["IsActive"].GetBoolean()));
    }

    [Fact]
    public async Task DuplicateProject_copies_scenes_clips_lines_and_remaps_assets()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        var asset = await studio.Image("maya", project);
        // The scene's image clip points at the uploaded asset, whose id the copy must replace.
        await studio.Ok("maya", "SaveTimeline", new { ProjectId = project, Version = 1, Scenes = new[] { new { Duration = 3, Clips = new[] { new { Type = "image", Props = new { assetId = asset } } } } } });
        await studio.Ok("maya", "SaveVoiceLines", new { ProjectId = project, Lines = new[] { new { Text = "Line one" } } });

        var copy = (await studio.Ok("maya", "DuplicateProject", new { ProjectId = project })).Id;

        var copied = await studio.Ok("maya", "GetProject", new { ProjectId = copy });
        // The copy takes the original's name, Launch, with " (copy)" appended.
        Assert.Equal("Launch (copy)", copied["Name"].GetString());
        var copiedAsset = copied["Scenes"][0].GetProperty("Clips")[0].GetProperty("Props").GetProperty("assetId").GetString();
        // The clip's assetId is rewritten to a new asset row owned by the copy.
        Assert.NotEqual(asset, copiedAsset);
        Assert.Equal(copy, (await studio.Rows("ASSETS", "Id", copiedAsset))[0].GetProperty("Project").GetString());
        Assert.Equal("READY", copied["VoiceLines"][0].GetProperty("Status").GetString());
        // The copy owns two asset rows.
        Assert.Equal(2, (await studio.Rows("ASSETS", "Project", copy)).Count);
    }

    [Fact]
    public async Task DeleteProject_soft_deletes_cancels_active_renders_and_audits()
    {
        var studio = await Studio.Start();
        var (project, _) = await studio.ProjectWithScene();
        // A draft render is queued first so that deletion has an active render to cancel.
        var render = (await studio.Ok("maya", "RequestRender", new { ProjectId = project, Kind = "DRAFT" })).Id;

        await studio.Ok("maya", "DeleteProject", new { Id = project });

        // Soft deletion hides the project from the list, marks the render CANCELLED, writes an
        // audit row with Action DELETE, and makes GetProject answer NOT_FOUND.
        Assert.Empty((await studio.Ok("maya", "ListProjects"))["Projects"].EnumerateArray());
        Assert.Equal("CANCELLED", (await studio.Rows("RENDER_JOBS", "Id", render))[0].GetProperty("Status").GetString());
        Assert.Contains(await studio.Rows("AUDIT_LOG", "Project", project), row => row.GetProperty("Action").GetString() == "DELETE");
        Assert.Equal("NOT_FOUND", (await studio.Call("maya", "GetProject", new { ProjectId = project })).Code);
    }

    [Fact]
    public async Task LockProject_blocks_other_users_saves_until_unlocked_and_Force_is_for_managers()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        await studio.Grant(project, "mark");
        // mark takes the lock, so even the manager's save is blocked next.
        await studio.Ok("mark", "LockProject", new { ProjectId = project });

        var blocked = await studio.Call("maya", "SaveProject", new { Id = project, Name = "Mine" });
        var lockView = (await studio.Ok("maya", "GetProject", new { ProjectId = project }))["Lock"];
        // Force lets maya take the lock from mark; mark's own Force is then refused and names maya
        // as the holder.
        await studio.Ok("maya", "LockProject", new { ProjectId = project, Force = true });
        var memberForce = await studio.Call("mark", "LockProject", new { ProjectId = project, Force = true });
        await studio.Ok("maya", "UnlockProject", new { ProjectId = project });
        // Once unlocked, mark's save goes through with no Version sent.
        var afterUnlock = await studio.Call("mark", "SaveProject", new { Id = project, Name = "Ours" });

        // Detail names the lock holder by full name.
        Assert.Equal(("PROJECT_LOCKED", "Mark Member"), (blocked.Code, blocked.Detail));
        Assert.Equal("Mark Member", lockView.GetProperty("Name").GetString());
        Assert.Equal(("PROJECT_LOCKED", "Maya Manager"), (memberForce.Code, memberForce.Detail));
        Assert.True(afterUnlock.Success);
    }

    [Fact]
    public async Task Project_members_are_added_by_id_or_email_and_removed()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();

        // The address is matched after trimming and ignoring case.
        await studio.Ok("maya", "AddProjectMember", new { ProjectId = project, Email = " MARK@studio.test " });
        // Adding mark again by id is refused as ALREADY_MEMBER.
        var twice = await studio.Call("maya", "AddProjectMember", new { ProjectId = project, UserId = "22222222-2222-4222-8222-222222222222" });
        var unknown = await studio.Call("maya", "AddProjectMember", new { ProjectId = project, Email = "ghost@studio.test" });
        var byMember = await studio.Call("mark", "AddProjectMember", new { ProjectId = project, Email = "rita@studio.test" });
        var added = await studio.Ok("maya", "AddProjectMember", new { ProjectId = project, UserId = "33333333-3333-4333-8333-333333333333" });
        var removed = await studio.Ok("maya", "RemoveProjectMember", new { ProjectId = project, UserId = "22222222-2222-4222-8222-222222222222" });

        Assert.Equal("ALREADY_MEMBER", twice.Code);
        Assert.Equal("USER_NOT_FOUND", unknown.Code);
        Assert.Equal("PROJECT_ACCESS_DENIED", byMember.Code);
        // A successful add or remove answers with the whole roster; after adding rita it holds
        // mark and rita.
        Assert.Equal(new[] { "Mark Member", "Rita Renderworker" }, added.Data.EnumerateArray().Select(m => m.GetProperty("Fullname").GetString()));
        // Removing mark leaves only rita, and mark then loses access to the project.
        Assert.Equal(new[] { "rita" }, removed.Data.EnumerateArray().Select(m => m.GetProperty("Username").GetString()));
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("mark", "GetProject", new { ProjectId = project })).Code);
    }

    /// <summary>
    /// Empty is missing; addresses without @ or like a@b are invalid; mark, granted below, is
    /// already a member; the pending address matches after trimming and ignoring case.
    /// </summary>
    [Theory]
    [InlineData("", "REQUIRED_FIELD_MISSING")]
    [InlineData("no-at-sign", "EMAIL_NOT_VALID")]
    [InlineData("a@b", "EMAIL_NOT_VALID")]
    [InlineData("mark@studio.test", "ALREADY_MEMBER")]
    [InlineData(" Pending@Studio.test", "ALREADY_INVITED")]
    public async Task InviteProjectMember_refuses_bad_or_repeated_addresses(string email, string code)
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        await studio.Grant(project, "mark");
        // Every case runs with an invite for this address already pending.
        await studio.Ok("maya", "InviteProjectMember", new { ProjectId = project, Email = "pending@studio.test" });
        Assert.Equal(code, (await studio.Call("maya", "InviteProjectMember", new { ProjectId = project, Email = email })).Code);
    }

    [Fact]
    public async Task Invites_are_sent_cancelled_and_listed()
    {
        var studio = await Studio.Start();
        var project = await studio.Project();
        // The invite is stored with its address lower-cased.
        var sent = await studio.Ok("maya", "InviteProjectMember", new { ProjectId = project, Email = "New@Studio.test" });
        var invite = sent.Data[0].GetProperty("Id").GetString();

        // Cancelling answers with the invites that remain, none here, and deletes the invite row.
        var cancelled = await studio.Ok("maya", "CancelProjectInvite", new { ProjectId = project, InviteId = invite });

        Assert.Equal("new@studio.test", sent.Data[0].GetProperty("Email").GetString());
        Assert.Empty(cancelled.Data.EnumerateArray());
        Assert.Empty(await studio.Rows("PROJECT_INVITES"));
    }

    [Fact]
    public async Task Invites_are_answered_by_their_addressee_accept_makes_a_member_decline_drops_it()
    {
        var studio = await Studio.Start();
        var accepted = await studio.Project("Accepted");
        var declined = await studio.Project("Declined");
        await studio.Ok("maya", "InviteProjectMember", new { ProjectId = accepted, Email = "mark@studio.test" });
        await studio.Ok("maya", "InviteProjectMember", new { ProjectId = declined, Email = "mark@studio.test" });

        var mine = await studio.Ok("mark", "GetMyInvites");
        // Invites are keyed by project name so each can be answered on its own.
        var invites = mine.Data.EnumerateArray().ToDictionary(i => i.GetProperty("ProjectName").GetString()!, i => i.GetProperty("Id").GetString());
        // rita cannot answer an invite addressed to mark; to her it does not exist.
        var stranger = await studio.Call("rita", "RespondToInvite", new { InviteId = invites["Accepted"], Accept = true });
        await studio.Ok("mark", "RespondToInvite", new { InviteId = invites["Accepted"], Accept = true });
        var no = await studio.Ok("mark", "RespondToInvite", new { InviteId = invites["Declined"], Accept = false });

        // Each invite names the inviter by full name.
        Assert.Equal("Maya Manager", mine.Data[0].GetProperty("InvitedBy").GetString());
        Assert.Equal("INVITE_NOT_FOUND", stranger.Code);
        Assert.Equal("HWS_APP_VIDEO_STUDIO_INVITE_DECLINED", no.Message);
        // Accepting makes mark a member of Accepted only, and declining drops the other invite, so
        // none remain.
        Assert.Equal(new[] { "Accepted" }, Names(await studio.Ok("mark", "ListProjects")));
        Assert.Empty((await studio.Ok("mark", "GetMyInvites")).Data.EnumerateArray());
    }

    [Fact]
    public async Task GetUsers_lists_the_directory_to_managers_only()
    {
        var studio = await Studio.Start();
        var users = await studio.Ok("maya", "GetUsers");
        // The directory lists all four users sorted by full name, and a member is refused.
        Assert.Equal(new[] { "Mark Member", "Maya Manager", "Otto Outsider", "Rita Renderworker" }, users.Data.EnumerateArray().Select(u => u.GetProperty("Fullname").GetString()));
        Assert.Equal("PROJECT_ACCESS_DENIED", (await studio.Call("mark", "GetUsers")).Code);
    }
}
