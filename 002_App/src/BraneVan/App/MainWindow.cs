using BraneVan.Core;

namespace BraneVan.App;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Called off the UI thread during the key exchange; the check and dialogs run through Invoke,
    /// and returning false rejects the server key.
    /// </summary>
    private bool Verify(HostIdentity key)
    {
        if(closing) return false;
        return this.Invoke(()=>{var decision=trust.Check(key.Host,key.Port,key.Algorithm,key.Fingerprint);if(decision==TrustDecision.Trusted)return true;
            // A changed key is only reported and always rejected; trust is restored only after the
            // old identity is forgotten.
            if(decision==TrustDecision.Changed){MessageBox.Show(this,$"The identity of {key.Host}:{key.Port} has changed. The connection has been blocked.\n\nReceived: {key.Fingerprint}\n\nVerify with the server administrator before removing the old identity in Settings.","Server identity changed",MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button2);return false;}
            if(MessageBox.Show(this,$"First connection to {key.Host}:{key.Port}\n\nAlgorithm: {key.Algorithm}\nFingerprint:\n{key.Fingerprint}\n\nCompare this fingerprint with one obtained from the server administrator through a trusted channel. Trust this identity and connect?","Verify server identity",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return false;
            trust.Trust(key);SendState();return true;});
    }

    private async Task DisconnectAsync(string id)
    {
        // The session is removed from the map first, so later messages for this ID fail as
        // unavailable while the disconnect is still running.
        if(!sessions.Remove(id,out var session))return;
        if(outputCredits.Remove(id,out var credits))credits.Dispose();
        // The disconnect is limited to three seconds so a stalled server cannot hold up closing
        // the session.
        await session.RunUiOperationAsync(client=>{client.Disconnect();return true;},TimeSpan.FromSeconds(3));
        session.Dispose();
    }

    internal void RequestClose()=>OnClosingWindow(this,new FormClosingEventArgs());
}
