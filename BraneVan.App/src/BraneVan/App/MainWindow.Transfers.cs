/*
 * Starts SFTP uploads and downloads after the user picks a local file, then tracks each one as a
 * transfer. StartUpload and StartDownload pick the file and pass a delegate to StartTransfer.
 * StartTransfer registers a cancellation source in transfers and sends queued, transferring,
 * complete, canceled or failed messages to the frontend. It returns the transfer id before the
 * transfer finishes.
 */
using BraneVan.Core;

namespace BraneVan.App;

internal sealed partial class MainWindow
{
    private string StartUpload(SshSession session,string path)
    {
        if(!session.HasSftp)throw new InvalidOperationException("SFTP is unavailable.");
        using var dialog=new OpenFileDialog{Title="Upload a file",CheckFileExists=true};
        // A cancelled dialog returns null, which reaches the frontend as a null result.
        if(dialog.ShowDialog(this)!=DialogResult.OK)return null!;
        string local=dialog.FileName,remote=Guard.JoinRemote(path,Path.GetFileName(local));
        return StartTransfer(session,"upload",Path.GetFileName(local),new FileInfo(local).Length,(progress,token)=>session.UploadAsync(local,remote,progress,token));
    }
    private string StartDownload(SshSession session,string remote,string name,long size)
    {
        if(!session.HasSftp)throw new InvalidOperationException("SFTP is unavailable.");
        using var dialog=new SaveFileDialog{Title="Download to a new file",FileName=Guard.SafeLocalName(name),Filter="All files|*.*",OverwritePrompt=true};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return null!;
        // Even when the user agrees to overwrite, an existing file is refused, so downloads only
        // create new files.
        if(File.Exists(dialog.FileName))throw new IOException("Choose a new filename. Existing local files are protected from replacement.");
        string local=dialog.FileName;
        return StartTransfer(session,"download",name,size,(progress,token)=>session.DownloadAsync(remote,local,progress,token));
    }
    private string StartTransfer(SshSession session,string direction,string name,long size,Func<Action<ulong>,CancellationToken,Task> run)
    {
        // The count covers both queued and running transfers, since entries leave only when Run
        // finishes.
        if(transfers.Count>=4)throw new InvalidOperationException("Wait for a transfer to finish (maximum four queued transfers).");
        string id=Guid.NewGuid().ToString();
        // Linked to shutdown, so closing the window cancels every transfer as well as the one
        // asked for.
        var cancel=CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);transfers.Add(id,cancel);
        Send(new{type="transfer",transferId=id,sessionId=session.Id,direction,name,total=size,done=0,status="queued"});
        async Task Run()
        {
            // Progress is throttled to one message per 100 ms: with last at 1000, a callback at
            // 1050 is dropped and one at 1120 is sent and moves last to 1120.
            long last=Environment.TickCount64;
            try
            {
                try
                {
                    // A failure is reported as canceled when this transfer's token was cancelled,
                    // or else as failed with its trimmed message.
                    await run(done=>{long now=Environment.TickCount64;if(now-last<100)return;last=now;Send(new{type="transfer",transferId=id,done,status="transferring"});},cancel.Token);
                    // Completion reports the size given at the start: the local file length for
                    // uploads, or the size the frontend sent for downloads.
                    Send(new{type="transfer",transferId=id,done=size,status="complete"});
                }
                catch(Exception ex){Send(new{type="transfer",transferId=id,status=cancel.IsCancellationRequested?"canceled":"failed",error=SafeError(ex)});}
            }
            finally{transfers.Remove(id);cancel.Dispose();}
        }
        // Not awaited, so the request returns the id at once; the finally block removes the entry
        // and disposes the token source.
        _=Run();
        return id;
    }
}
