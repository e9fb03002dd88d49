/*
 * Integration tests of the workspace actions through Frontend: the ready state, start-up with a
 * bad file, profiles, saved commands, settings, key picking, backups, transcripts and the
 * clipboard. Results are checked by loading workspace.json with WorkspaceStore from the program's
 * data folder and through the in-memory Keyring.
 */
using System.Text.Json;
using BraneVan.Core;

namespace BraneVan.Tests;

public class WorkspaceJobs
{
    /// <summary>
    /// No keyPath, so this profile uses password login.
    /// </summary>
    private static readonly object Web=new{id="p1",name="Web",host="example.test",port=22,username="deploy"};

    [Fact]
    public void Ready_SendsNewWorkspaceAndHosts()
    {
        using var app=new Frontend();
        // ready leads the program to send a state message, which State then returns.
        app.Ok("ready");
        var state=app.State;
        Assert.Equal(2,state.GetProperty("workspace").GetProperty("version").GetInt32());
        Assert.Equal(0,state.GetProperty("workspace").GetProperty("profiles").GetArrayLength());
        Assert.Equal(0,state.GetProperty("hosts").GetArrayLength());
        Assert.False(string.IsNullOrEmpty(state.GetProperty("build").GetString()));
    }

    [Fact]
    public void Start_WithInvalidWorkspace_SendsFatalAndLeavesTheFile()
    {
        // A version 1 file makes the program send a fatal message containing "version 2" and exit
        // with code 1, and the file is left exactly as written.
        const string text="{\"version\":1,\"profiles\":[]}";
        using var app=new Frontend(directory=>File.WriteAllText(Path.Combine(directory,"workspace.json"),text));
        Assert.Contains("version 2",app.Next(m=>Frontend.Type(m)=="fatal").GetProperty("message").GetString());
        Assert.Equal(1,app.WaitForExit());
        Assert.Equal(text,File.ReadAllText(Path.Combine(app.DataDirectory,"workspace.json")));
    }

    [Fact]
    public void SavedConnections_SaveReplaceForgetAndDelete()
    {
        using var app=new Frontend();
        app.Ok("saveProfile",Web);
        app.Ok("saveProfile",new{id="p2",name="Db",host="db.test",port=2200,username="admin",keyPath="/keys/db"});
        // Saving the ID p1 again replaces that profile instead of adding a third.
        app.Ok("saveProfile",new{id="p1",name="Web 2",host="example.test",port=22,username="deploy"});
        var profiles=new WorkspaceStore(app.DataDirectory).Load().Profiles;
        Assert.Equal(["Db","Web 2"],profiles.Select(p=>p.Name));
        // Secrets are seeded straight into the fake keyring, as if saved by earlier logins.
        app.Keyring["p1"]="secret";app.Keyring["p2"]="other";
        app.Ok("forgetPassword",new{profileId="p2"});
        Assert.False(app.Keyring.ContainsKey("p2"));
        // Deleting a profile also clears its saved secret.
        app.Ok("deleteProfile",new{profileId="p1"});
        Assert.False(app.Keyring.ContainsKey("p1"));
        Assert.Equal(["p2"],new WorkspaceStore(app.DataDirectory).Load().Profiles.Select(p=>p.Id));
    }

    [Fact]
    public void SavedConnections_InvalidProfileIsRefused()
    {
        using var app=new Frontend();
        // Guard's message is passed through, and a refused profile writes no workspace file.
        Assert.Equal("Host is required.",app.Fails("saveProfile",new{id="p1",name="Web",host="",port=22,username="deploy"}));
        Assert.Contains("Port",app.Fails("saveProfile",new{id="p1",name="Web",host="example.test",port=0,username="deploy"}));
        Assert.False(File.Exists(Path.Combine(app.DataDirectory,"workspace.json")));
    }

    [Fact]
    public void SavedCommands_SaveAndDelete()
    {
        using var app=new Frontend();
        // A multiline command is stored with its newline.
        app.Ok("saveSnippet",new{id="s1",name="Disk",command="df -h\nfree -m"});
        Assert.Equal("df -h\nfree -m",new WorkspaceStore(app.DataDirectory).Load().Snippets.Single().Command);
        app.Ok("deleteSnippet",new{snippetId="s1"});
        Assert.Empty(new WorkspaceStore(app.DataDirectory).Load().Snippets);
    }

    [Fact]
    public void Settings_SaveAndRefuseOutOfRange()
    {
        using var app=new Frontend();
        app.Ok("saveSettings",new{fontSize=18,scrollbackLines=2000,keepAliveSeconds=15});
        Assert.Equal(new Preferences(18,2000,15),new WorkspaceStore(app.DataDirectory).Load().Settings);
        // An out-of-range font size is refused and the stored settings keep 18.
        app.Fails("saveSettings",new{fontSize=500});
        Assert.Equal(18,new WorkspaceStore(app.DataDirectory).Load().Settings.FontSize);
    }

    [Fact]
    public void PickKey_ReturnsPathOrNull()
    {
        using var app=new Frontend();
        // A null dialog answer, a canceled pick, yields a null result.
        app.Answers.Enqueue("/keys/id_ed25519");app.Answers.Enqueue(null);
        Assert.Equal("/keys/id_ed25519",app.Ok("pickKey").GetString());
        Assert.Equal(JsonValueKind.Null,app.Ok("pickKey").ValueKind);
    }

    [Fact]
    public void Backups_ExportThenImport()
    {
        using var app=new Frontend();
        app.Ok("saveProfile",Web);
        string backup=Path.Combine(app.Home,"backup.json");
        app.Answers.Enqueue(backup);
        // The backup holds the workspace, which passes Parse, and has no "hosts" key, so trusted
        // host keys stay out of it.
        app.Ok("exportBackup");
        Assert.Equal("Web",WorkspaceStore.Parse(File.ReadAllText(backup)).Profiles.Single().Name);
        Assert.DoesNotContain("hosts",File.ReadAllText(backup));
        app.Ok("deleteProfile",new{profileId="p1"});
        // Import takes a file and a confirmation; the workspace it replaces, with p1 deleted and
        // no profiles, is kept as workspace.json.pre-import.json.
        app.Answers.Enqueue(backup);app.Answers.Enqueue(true);
        app.Ok("importBackup");
        Assert.Equal("p1",new WorkspaceStore(app.DataDirectory).Load().Profiles.Single().Id);
        Assert.Empty(WorkspaceStore.Parse(File.ReadAllText(Path.Combine(app.DataDirectory,"workspace.json.pre-import.json"))).Profiles);
    }

    [Fact]
    public void Backups_ImportOfAnotherVersionIsRefused()
    {
        using var app=new Frontend();
        app.Ok("saveProfile",Web);
        string backup=Path.Combine(app.Home,"old.json");File.WriteAllText(backup,"{\"version\":1}");
        // Only the file answer is queued, so the version 1 backup is refused before any
        // confirmation, with no change and no pre-import copy.
        app.Answers.Enqueue(backup);
        app.Fails("importBackup");
        Assert.Single(new WorkspaceStore(app.DataDirectory).Load().Profiles);
        Assert.False(File.Exists(Path.Combine(app.DataDirectory,"workspace.json.pre-import.json")));
    }

    [Fact]
    public void Transcript_AsksThenSavesAndRefusesTooLong()
    {
        using var app=new Frontend();
        string file=Path.Combine(app.Home,"transcript.txt");
        // A confirmation first, then the target file.
        app.Answers.Enqueue(true);app.Answers.Enqueue(file);
        app.Ok("exportTranscript",new{text="$ uptime\nup 3 days"});
        Assert.Equal("$ uptime\nup 3 days",File.ReadAllText(file));
        // 150,001 characters is refused with no answer queued, so before any prompt.
        Assert.Contains("smaller",app.Fails("exportTranscript",new{text=new string('x',150_001)}));
    }

    [Fact]
    public void Clipboard_RoundTrip()
    {
        using var app=new Frontend();
        // The clipboard text lives in Frontend, so writing then reading returns it unchanged.
        app.Ok("clipboardWrite",new{text="copied"});
        Assert.Equal("copied",app.Ok("clipboardRead").GetString());
    }
}
