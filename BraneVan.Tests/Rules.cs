/*
 * Unit tests, run without a server, of HostKeyStore, Guard and WorkspaceStore.Parse. Each host key
 * test uses a fresh temporary folder and builds new stores over it, so what is checked is what was
 * written to disk.
 */
using BraneVan.Core;

namespace BraneVan.Tests;

public class Rules
{
    /// <summary>
    /// Fingerprints of two different byte arrays, used as two distinct host keys.
    /// </summary>
    private static readonly string Key=HostKeyStore.Fingerprint([1,2,3]),Other=HostKeyStore.Fingerprint([4,5,6]);

    [Fact]
    public void HostKeyStore_TrustMatchChangeAndForget()
    {
        var directory=Directory.CreateTempSubdirectory().FullName;
        var store=new HostKeyStore(directory);
        Assert.Equal(TrustDecision.Unknown,store.Check("example.test",22,"ssh-ed25519",Key));
        store.Trust(new HostIdentity("example.test",22,"ssh-ed25519",Key,DateTimeOffset.Now));
        var reloaded=new HostKeyStore(directory);
        // A reloaded store matches, with the host compared without regard to case.
        Assert.Equal(TrustDecision.Match,reloaded.Check("EXAMPLE.test",22,"ssh-ed25519",Key));
        Assert.Equal(TrustDecision.Changed,reloaded.Check("example.test",22,"ssh-ed25519",Other));
        // A different key for a trusted host and port cannot be trusted over the stored one.
        Assert.Throws<InvalidOperationException>(()=>reloaded.Trust(new HostIdentity("example.test",22,"ssh-ed25519",Other,DateTimeOffset.Now)));
        reloaded.Forget("example.test",22);
        // Forget by host and port leaves nothing on disk.
        Assert.Empty(new HostKeyStore(directory).List());
    }

    [Fact]
    public void HostKeyStore_RefusesBadEntry()
    {
        var directory=Directory.CreateTempSubdirectory().FullName;
        // A stored entry the store does not accept makes the constructor refuse the whole file.
        File.WriteAllText(Path.Combine(directory,"trusted-hosts.json"),"[{\"host\":\"example.test\",\"port\":22,\"algorithm\":\"ssh-ed25519\",\"fingerprint\":\"MD5:00\"}]");
        Assert.Throws<InvalidDataException>(()=>new HostKeyStore(directory));
    }

    [Fact]
    public void Guard_JoinRemoteRefusesDotsAndSlashes()
    {
        Assert.Equal("/x",Guard.JoinRemote("/","x"));
        // A trailing slash on the folder gives no double slash.
        Assert.Equal("/a/x",Guard.JoinRemote("/a/","x"));
        foreach(var name in new[]{"..",".","a/b"})Assert.Throws<ArgumentException>(()=>Guard.JoinRemote("/a",name));
    }

    [Fact]
    public void Guard_TextRefusesMissingTooLongAndControlCharacters()
    {
        Assert.Throws<ArgumentException>(()=>Guard.Text(null,"Name",10,false,false));
        Assert.Throws<ArgumentException>(()=>Guard.Text(new string('a',11),"Name",10,false,false));
        Assert.Throws<ArgumentException>(()=>Guard.Text("a\nb","Name",10,false,false));
        // With multiline set, a newline is allowed, but a NUL is still refused on the next line.
        Assert.Equal("a\nb",Guard.Text("a\nb","Name",10,false,true));
        Assert.Throws<ArgumentException>(()=>Guard.Text("a\0b","Name",10,false,true));
    }

    [Fact]
    public void WorkspaceStore_ParseRefusesDuplicateIds()
    {
        const string profile="{\"id\":\"p1\",\"name\":\"Web\",\"host\":\"example.test\",\"port\":22,\"username\":\"deploy\"}";
        // The same profile twice makes Parse refuse the workspace.
        Assert.Throws<InvalidDataException>(()=>WorkspaceStore.Parse($"{{\"version\":2,\"profiles\":[{profile},{profile}]}}"));
    }
}
