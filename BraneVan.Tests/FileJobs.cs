/*
 * Integration tests for browsing, folder changes, upload, download and cancel, with the program
 * driven through Frontend and files served by the test SSH server. Each test creates its own items
 * in the test user's home with a per-run prefix, checks the outcome straight on disk, and removes
 * its items in finally. Transfer actions answer with a transfer ID; the outcome arrives later as
 * transfer messages, which Finished waits for.
 */
using System.Text.Json;

namespace BraneVan.Tests;

/// <summary>
/// SFTP against the test SSH server; the tests run as root and also reach the test user's home
/// folder directly.
/// </summary>
public class FileJobs
{
    /// <summary>
    /// "t-" plus eight hex characters, shared by every test in the class for one run so their items
    /// do not clash with other runs.
    /// </summary>
    private static readonly string Name="t-"+Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Skips intermediate transfer messages such as "queued" and returns the status of the first
    /// message for this transfer ID that is complete, failed or canceled.
    /// </summary>
    private static string Finished(Frontend app,JsonElement transfer)=>app.Next(m=>Frontend.Type(m)=="transfer"&&m.GetProperty("transferId").GetString()==transfer.GetString()&&m.GetProperty("status").GetString() is "complete" or "failed" or "canceled").GetProperty("status").GetString()!;

    [Fact]
    public void Browse_ListsFoldersFirstWithSizes()
    {
        // Written locally under Home; because the tests reach the test user's folder directly, the
        // server lists the same items.
        string file=$"{SshJobs.Home}/{Name}-browse.txt",folder=$"{SshJobs.Home}/{Name}-browse";
        File.WriteAllText(file,"hello");Directory.CreateDirectory(folder);
        try
        {
            using var app=new Frontend();
            // Listing "." gives the login's home folder, and the listed path must equal the
            // absolute local path, so entries carry full paths.
            var entries=app.Ok("listFiles",new{sessionId=SshJobs.Connect(app),path="."}).EnumerateArray().ToList();
            var listedFile=entries.Single(e=>e.GetProperty("path").GetString()==file);var listedFolder=entries.Single(e=>e.GetProperty("name").GetString()==Name+"-browse");
            // "hello" is five bytes.
            Assert.Equal(5,listedFile.GetProperty("size").GetInt64());
            Assert.False(listedFile.GetProperty("isDirectory").GetBoolean());
            Assert.True(listedFolder.GetProperty("isDirectory").GetBoolean());
            // Folders come before files in the listing.
            Assert.True(entries.IndexOf(listedFolder)<entries.IndexOf(listedFile));
            Assert.DoesNotContain(entries,e=>e.GetProperty("name").GetString() is "." or "..");
        }
        finally{File.Delete(file);Directory.Delete(folder);}
    }

    [Fact]
    public void Folders_MakeRenameAndDelete()
    {
        string folder=$"{SshJobs.Home}/{Name}-folders";
        try
        {
            using var app=new Frontend();
            string session=SshJobs.Connect(app);
            // mkdir takes the parent path and the new name separately.
            app.Ok("mkdir",new{sessionId=session,path=SshJobs.Home,name=Name+"-folders"});
            app.Ok("mkdir",new{sessionId=session,path=folder,name="a"});
            app.Ok("mkdir",new{sessionId=session,path=folder,name="b"});
            // Renaming onto an existing name is refused while both items exist.
            Assert.Equal("An item already exists with that name.",app.Fails("rename",new{sessionId=session,path=folder+"/a",name="b"}));
            app.Ok("rename",new{sessionId=session,path=folder+"/a",name="c"});
            Assert.True(Directory.Exists(folder+"/c"));
            File.WriteAllText(folder+"/c/x","x");
            // One confirmation is queued; deleting folder c is confirmed and still fails because
            // it holds file x.
            app.Answers.Enqueue(true);
            app.Fails("deleteFile",new{sessionId=session,path=folder+"/c"});
            // Two confirmations: one for the file, then one for the now empty folder.
            app.Answers.Enqueue(true);app.Answers.Enqueue(true);
            app.Ok("deleteFile",new{sessionId=session,path=folder+"/c/x"});
            app.Ok("deleteFile",new{sessionId=session,path=folder+"/c"});
            Assert.Equal(["b"],Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
            // The root is refused before any confirmation, so no answer is queued or used.
            Assert.Equal("Cannot delete this path.",app.Fails("deleteFile",new{sessionId=session,path="/"}));
            // Counts the trust prompt from connecting plus the three delete confirmations.
            Assert.Equal(4,app.Prompts.Count());// the trust prompt and three deletes, none for the root
        }
        finally{Directory.Delete(folder,true);}
    }

    [Fact]
    public void Upload_ArrivesWithSameBytes()
    {
        string folder=$"{SshJobs.Home}/{Name}-upload";
        try
        {
            using var app=new Frontend();
            string session=SshJobs.Connect(app),local=Path.Combine(app.Home,"data.bin");
            // 300,000 bytes, more than one 65536-byte copy buffer, so the copy takes several
            // chunks.
            File.WriteAllBytes(local,Enumerable.Range(0,300_000).Select(i=>(byte)(i*7)).ToArray());
            app.Ok("mkdir",new{sessionId=session,path=SshJobs.Home,name=Name+"-upload"});
            // The queued answer is the file chosen in the open dialog; the remote file keeps its
            // name, data.bin.
            app.Answers.Enqueue(local);
            var transfer=app.Ok("upload",new{sessionId=session,path=folder});
            // The "queued" message already sits in Seen when the response arrives, because Ok's
            // wait records every message before the response.
            Assert.Equal("queued",app.Seen.First(m=>Frontend.Type(m)=="transfer").GetProperty("status").GetString());
            Assert.Equal("complete",Finished(app,transfer));
            Assert.Equal(File.ReadAllBytes(local),File.ReadAllBytes(folder+"/data.bin"));
        }
        finally{Directory.Delete(folder,true);}
    }

    [Fact]
    public void Download_ToNewFileOnly()
    {
        string remote=$"{SshJobs.Home}/{Name}-download.bin";
        File.WriteAllBytes(remote,Enumerable.Range(0,200_000).Select(i=>(byte)(i*3)).ToArray());
        try
        {
            using var app=new Frontend();
            string session=SshJobs.Connect(app),local=Path.Combine(app.Home,"copy.bin");
            app.Answers.Enqueue(local);
            // The dialog answer is the local target; 200,000 bytes matches the remote file.
            Assert.Equal("complete",Finished(app,app.Ok("download",new{sessionId=session,path=remote,name="download.bin",size=200_000})));
            Assert.Equal(File.ReadAllBytes(remote),File.ReadAllBytes(local));
            app.Answers.Enqueue(local);
            // The same local path again is refused, since downloads only create new files.
            Assert.Contains("Choose a new filename",app.Fails("download",new{sessionId=session,path=remote,name="download.bin",size=200_000}));
        }
        finally{File.Delete(remote);}
    }

    [Fact]
    public void CancelTransfer_EndsAsCanceled()
    {
        string remote=$"{SshJobs.Home}/{Name}-large.bin";
        // A 1 GiB file so the download is still running when the cancel arrives.
        using(var stream=File.Create(remote))stream.SetLength(1L<<30);
        try
        {
            using var app=new Frontend();
            string session=SshJobs.Connect(app);
            app.Answers.Enqueue(Path.Combine(app.Home,"large.bin"));
            var transfer=app.Ok("download",new{sessionId=session,path=remote,name="large.bin",size=1L<<30});
            // Canceling by transfer ID must end the transfer with status "canceled".
            app.Ok("cancelTransfer",new{transferId=transfer.GetString()});
            Assert.Equal("canceled",Finished(app,transfer));
        }
        finally{File.Delete(remote);}
    }
}
