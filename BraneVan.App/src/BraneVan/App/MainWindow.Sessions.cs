/*
 * Connects saved profiles over SSH, checks server identities, forwards terminal output to the
 * frontend and ends sessions. ConnectAsync builds an SshSession on a worker thread and passes it
 * two callbacks, Verify and the local Secret function, which may show dialogs. A connected session
 * is registered in sessions and outputCredits under its id. PumpOutputAsync then relays its output
 * until the stream ends, after which it sends a closed message and calls DisconnectAsync.
 */
using BraneVan.Core;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace BraneVan.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Called from the login on a worker thread, so the check and any dialog run on the UI thread
    /// through Invoke. Only an exact match, or the user choosing Yes, returns true.
    /// </summary>
    private bool Verify(HostIdentity key)
    {
        if(closing) return false;
        return this.Invoke(()=>{var decision=trust.Check(key.Host,key.Port,key.Algorithm,key.Fingerprint);if(decision==TrustDecision.Match)return true;
            // A changed key is never trusted from here; the stored identity must first be removed
            // in Settings.
            if(decision==TrustDecision.Changed){MessageBox.Show(this,$"The identity of {key.Host}:{key.Port} has changed. The connection has been blocked.\n\nReceived: {key.Fingerprint}\n\nVerify with the server administrator before removing the old identity in Settings.","Server identity changed",MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button2);return false;}
            // With Button2 as the default, pressing Enter picks No, so an unread prompt rejects
            // the new key.
            if(MessageBox.Show(this,$"First connection to {key.Host}:{key.Port}\n\nAlgorithm: {key.Algorithm}\nFingerprint:\n{key.Fingerprint}\n\nCompare this fingerprint with one obtained from the server administrator through a trusted channel. Trust this identity and connect?","Verify server identity",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;
            // SendState refreshes the frontend's list of trusted hosts.
            trust.Trust(key);SendState();return true;});
    }

    private async Task DisconnectAsync(string id)
    {
        // Removing the entry first makes a second call for the same id return at once, so a user
        // disconnect and the pump's own cleanup never both dispose the session.
        if(!sessions.Remove(id,out var session))return;
        // The pump's catch includes ObjectDisposedException for a credit wait that runs into this
        // disposal.
        if(outputCredits.Remove(id,out var credits))credits.Dispose();
        await session.RunWithTimeoutAsync(client=>{client.Disconnect();return true;},TimeSpan.FromSeconds(3));
        session.Dispose();
    }

    /// <summary>
    /// A secret that had to be asked for is saved to the keyring only after the login succeeds.
    /// </summary>
    private async Task<object> ConnectAsync(string profileId)
    {
        var profile=workspace.Profiles.Single(p=>p.Id==profileId);bool asked=false;string? secret=null;
        // Runs during the login, after the host key is trusted; a key without a passphrase needs no secret.
        string? Secret()
        {
            // An unencrypted key opens without a passphrase, so no secret is needed; any load
            // error other than a missing passphrase propagates and fails the connect.
            bool key=!string.IsNullOrEmpty(profile.KeyPath);
            if(key)try{new PrivateKeyFile(profile.KeyPath!).Dispose();return null;}catch(SshPassPhraseNullOrEmptyException){}
            if((secret=CredentialStore.Get(profile)) is not null)return secret;
            // The stored secret is tried before the prompt. Cancelling the prompt throws
            // OperationCanceledException, which the request handler reports as "Operation
            // canceled.".
            asked=true;return secret=NativeDialogs.Secret(this,key?"Key passphrase":"Password",$"{profile.Username}@{profile.Host}:{profile.Port}",key)??throw new OperationCanceledException();
        }
        var session=await Task.Run(()=>new SshSession(profile,Secret,workspace.Settings.KeepAliveSeconds,Verify));
        // A secret is saved only when it came from the prompt and the session was built without
        // throwing.
        if(asked)CredentialStore.Save(profile,secret!);
        // Eight credits let up to eight unacknowledged chunks, at most 256 KiB, reach the frontend
        // before the pump waits.
        var credits=new SemaphoreSlim(8);sessions.Add(session.Id,session);outputCredits.Add(session.Id,credits);_=PumpOutputAsync(session,credits);
        return new{sessionId=session.Id,hasSftp=session.HasSftp};
    }

    /// <summary>
    /// Each chunk of terminal output takes one credit, which the frontend's ack gives back.
    /// </summary>
    private async Task PumpOutputAsync(SshSession session,SemaphoreSlim credits)
    {
        // The buffer is reused; each chunk is Base64-encoded before the next read, so it is never
        // overwritten while still pending.
        var buffer=new byte[32768];
        // A zero-length read ends the loop; the credit wait also stops when shutdown is cancelled.
        try{for(int count;(count=await session.ReadAsync(buffer))>0;){await credits.WaitAsync(shutdown.Token);Send(new{type="output",sessionId=session.Id,bytes=Convert.ToBase64String(buffer,0,count)});}}
        catch(Exception ex) when(ex is ObjectDisposedException or OperationCanceledException or SshException){}
        // Runs after a normal end or an expected failure, so the frontend always learns the
        // session closed.
        Send(new{type="closed",sessionId=session.Id});await DisconnectAsync(session.Id);
    }

    private void OnClosingWindow(object sender,FormClosingEventArgs e)
    {
        // The prompt appears only while sessions or transfers exist; its default is No.
        if((sessions.Count>0||transfers.Count>0)&&MessageBox.Show(this,"Open sessions and transfers will be ended. Quit BraneVan Terminal?","Quit",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){e.Cancel=true;return;}
        // Setting closing first stops Send and Verify; cancelling shutdown also cancels every
        // transfer through its linked token.
        closing=true;shutdown.Cancel();foreach(var session in sessions.Values)session.Dispose();Environment.Exit(0);
    }

    /// <summary>
    /// The event args are made up for the call, so a cancelled quit just leaves the window open.
    /// </summary>
    internal void RequestClose()=>OnClosingWindow(this,new FormClosingEventArgs());
}
