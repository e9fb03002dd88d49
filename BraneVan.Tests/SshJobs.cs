/*
 * Integration tests of connecting, terminal input and resize, disconnecting, forgetting a host and
 * closing the program, against the test server on localhost. Connect saves profile p1 and queues
 * two answers: true for the trust prompt, then the password or key passphrase. Fingerprint comes
 * from the server's public host key file, so the tests compare it with what the program shows and
 * stores.
 */
using BraneVan.Core;

namespace BraneVan.Tests;

/// <summary>
/// Against the test SSH server that .ci/sshd starts on localhost:2222.
/// </summary>
public class SshJobs
{
    internal const string Server="/tmp/branevan-sshd",Home="/home/bvtest",Password="bvtest-password";
    /// <summary>
    /// A public key line is "type base64 comment", so field 1 is the key blob the fingerprint is
    /// taken from.
    /// </summary>
    private static readonly string Fingerprint=HostKeyStore.Fingerprint(Convert.FromBase64String(File.ReadAllText(Server+"/host_ed25519.pub").Split(' ')[1]));

    private static readonly object Connection=new{profileId="p1"};

    /// <summary>
    /// A null keyPath means password login; returning app lets a test chain on it.
    /// </summary>
    private static Frontend Saved(Frontend app,string? keyPath=null){app.Ok("saveProfile",new{id="p1",name="Test",host="localhost",port=2222,username="bvtest",keyPath});return app;}
    internal static string Connect(Frontend app,string? keyPath=null,string secret=Password)
    {
        // Trust comes before the secret, in the order the connection asks.
        Saved(app,keyPath).Answers.Enqueue(true);app.Answers.Enqueue(secret);
        return app.Ok("connect",Connection).GetProperty("sessionId").GetString()!;
    }

    [Fact]
    public void Connect_WithPasswordTrustsHostAndKeepsPassword()
    {
        using var app=new Frontend();
        string first=Connect(app);
        // The trust prompt is the only prompt and shows the server's fingerprint.
        Assert.StartsWith("Verify server identity:",Assert.Single(app.Prompts));
        Assert.Contains(Fingerprint,app.Prompts.Single());
        Assert.Equal(Fingerprint,app.State.GetProperty("hosts")[0].GetProperty("fingerprint").GetString());
        // After a successful login the password is kept under the profile ID.
        Assert.Equal(Password,app.Keyring["p1"]);
        // A second connect raises no prompt, with the host already trusted and the secret taken
        // from the keyring, and it opens a new session.
        Assert.NotEqual(first,app.Ok("connect",Connection).GetProperty("sessionId").GetString());
        Assert.Empty(app.Answers);
    }

    [Fact]
    public void Connect_RefusedWhenDeclinedChangedOrWrongPassword()
    {
        using(var app=Saved(new Frontend()))
        {
            // Declining trust leaves no trusted host and no saved secret.
            app.Answers.Enqueue(false);
            app.Fails("connect",Connection);
            Assert.Empty(new HostKeyStore(app.DataDirectory).List());
            Assert.Empty(app.Keyring);
        }
        // A different fingerprint is seeded for localhost:2222, so the real key counts as changed;
        // the one message needs no confirmation and is answered true without the queue.
        using(var app=new Frontend(directory=>new HostKeyStore(directory).Trust(new HostIdentity("localhost",2222,"ssh-ed25519",HostKeyStore.Fingerprint([1]),DateTimeOffset.Now))))
        {
            Saved(app).Fails("connect",Connection);
            Assert.StartsWith("Server identity changed:",Assert.Single(app.Prompts));
        }
        using(var app=Saved(new Frontend()))
        {
            app.Answers.Enqueue(true);app.Answers.Enqueue("wrong");
            // A wrong password fails with the server's refusal and is not saved.
            Assert.Contains("Permission denied",app.Fails("connect",Connection));
            Assert.Empty(app.Keyring);
        }
    }

    [Fact]
    public void Connect_WithKeyFileAndPassphrase()
    {
        using var app=new Frontend();
        Connect(app,Server+"/id_ed25519","bvtest-passphrase");
        Assert.Equal("bvtest-passphrase",app.Keyring["p1"]);
    }

    [Fact]
    public void Terminal_InputResizeAndExit()
    {
        using var app=new Frontend();
        string session=Connect(app);
        // The shell has to compute 42, so seeing "42" comes from its output and not from the
        // echoed command.
        app.Ok("input",new{sessionId=session,bytes=Convert.ToBase64String("echo $((6*7))\n"u8.ToArray())});
        app.WaitForOutput("42");
        app.Ok("resize",new{sessionId=session,cols=100,rows=30});
        app.Ok("input",new{sessionId=session,bytes=Convert.ToBase64String("stty size\n"u8.ToArray())});
        // stty size prints rows, then columns.
        app.WaitForOutput("30 100");
        app.Ok("input",new{sessionId=session,bytes=Convert.ToBase64String("exit\n"u8.ToArray())});
        // Exiting the shell ends with a closed message for this session.
        app.Next(m=>Frontend.Type(m)=="closed"&&m.GetProperty("sessionId").GetString()==session);
    }

    [Fact]
    public void Disconnect_EndsSession()
    {
        using var app=new Frontend();
        string session=Connect(app);
        app.Ok("disconnect",new{sessionId=session});
        // Once disconnected, the session ID is no longer accepted.
        Assert.Equal("Session is no longer available.",app.Fails("resize",new{sessionId=session,cols=80,rows=24}));
    }

    [Fact]
    public void ForgetHost_RefusedWhileOpenThenRemoved()
    {
        using var app=new Frontend();
        string session=Connect(app);
        // Refused without any prompt while a session is open; after disconnecting, a confirmation
        // is needed.
        Assert.Equal("Close sessions to this host first.",app.Fails("forgetHost",new{host="localhost",port=2222}));
        app.Ok("disconnect",new{sessionId=session});
        app.Answers.Enqueue(true);
        app.Ok("forgetHost",new{host="localhost",port=2222});
        Assert.Equal(0,app.State.GetProperty("hosts").GetArrayLength());
        Assert.Empty(new HostKeyStore(app.DataDirectory).List());
    }

    [Fact]
    public void Close_AsksWithOpenSession()
    {
        using var app=new Frontend();
        Connect(app);
        // The first close is declined and the program keeps answering requests; the second is
        // accepted.
        app.Answers.Enqueue(false);
        app.Send(new{close=true});
        app.Ok("ready");
        app.Answers.Enqueue(true);
        app.Send(new{close=true});
        // Pumps messages until the close confirmation has been answered, then expects exit code 0.
        app.Next(m=>Frontend.Type(m)=="native");
        Assert.Equal(0,app.WaitForExit());
    }
}
