/*
 * Hosts the app window and dispatches JSON requests from the frontend to profile, session, file,
 * backup and clipboard actions. The constructor loads the workspace from the local data folder.
 * HandleMessageAsync parses each request, runs the action it names and sends one response carrying
 * the request id with a result or a trimmed error. State changes go through Save, which persists
 * the workspace and sends the new state. The session and transfer dictionaries here are shared
 * with the other parts of this class.
 */
using System.Text.Json;
using BraneVan.Core;
using Renci.SshNet;

namespace BraneVan.App;

internal sealed partial class MainWindow : HostWindow
{
    private readonly string dataDirectory;
    private readonly WorkspaceStore store;
    private readonly HostKeyStore trust;
    /// <summary>
    /// Replaced as a whole by Save; the save and delete handlers build new copies with
    /// with-expressions.
    /// </summary>
    private Workspace workspace;
    /// <summary>
    /// initialized is set at the end of the constructor and closing when the window closes; Send
    /// drops messages unless initialized is true and closing is false.
    /// </summary>
    private bool initialized, closing;
    private readonly Dictionary<string, SshSession> sessions = [];
    /// <summary>
    /// Output credits per session id; the ack handler keeps each count at eight or below.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> outputCredits = [];
    /// <summary>
    /// Cancellation sources of queued and running transfers, keyed by transfer id.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> transfers = [];
    /// <summary>
    /// Cancelled on close; it is the parent of every transfer token and is passed to pump waits and
    /// file operations.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();

    public MainWindow(string[] args)
    {
        // The folder under local application data is created when missing, so the stores always
        // have a directory.
        dataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolderOption.Create),"BraneVanTerminal","v2"); Directory.CreateDirectory(dataDirectory);
        store=new WorkspaceStore(dataDirectory);trust=new HostKeyStore(dataDirectory);
        workspace=store.Load();initialized=true;
    }
    private void Send(object value) { if(!closing && initialized) NativeHost.Send(value); }
    private void SendState() => Send(new{type="state",workspace,hosts=trust.List(),build="2.0.0 preview 1"});
    /// <summary>
    /// Persisting before assigning keeps the in-memory workspace unchanged if the write throws, and
    /// the error is then returned to the frontend.
    /// </summary>
    private void Save(Workspace value){store.Save(value);workspace=value;SendState();}
    /// <summary>
    /// A JSON null becomes an ArgumentException; a missing key throws from GetProperty.
    /// </summary>
    private static string Str(JsonElement data,string key)=>data.GetProperty(key).GetString()??throw new ArgumentException($"Missing {key}");
    private SshSession Session(JsonElement data)=>sessions.TryGetValue(Str(data,"sessionId"),out var value)?value:throw new InvalidOperationException("Session is no longer available.");

    internal async Task HandleMessageAsync(string messageJson)
    {
        // Oversized messages get no response at all, while messages that fail to parse get a
        // response whose id is null.
        if(closing||messageJson.Length>200_000) return; string? requestId=null;
        try {
            using var doc=JsonDocument.Parse(messageJson,new JsonDocumentOptions{MaxDepth=16});
            // The request id is read and checked first, so any later failure can still be matched
            // to its request.
            JsonElement e=doc.RootElement; requestId=Str(e,"id"); Guard.Text(requestId,"Request ID",80,false,false);
            // Every request must carry data, even ones that never read it.
            string action=Str(e,"action"); JsonElement data=e.GetProperty("data"); object? result=null;
            switch(action){
                case "ready":SendState();break;
                case "saveProfile":{var profile=(JsonSerializer.Deserialize<Profile>(data,Json.Options)??throw new ArgumentException("Missing profile.")).Validated();
                    // Dropping any profile with the same id, then appending, makes this one call
                    // both an insert and an update; an edited profile moves to the end.
                    Save(workspace with{Profiles=[..workspace.Profiles.Where(p=>p.Id!=profile.Id),profile]});break;}
                // Single throws unless exactly one profile has the id.
                case "forgetPassword":{CredentialStore.Forget(workspace.Profiles.Single(p=>p.Id==Str(data,"profileId")));break;}
                // The credential is forgotten before the profile is removed.
                case "deleteProfile":{CredentialStore.Forget(workspace.Profiles.Single(p=>p.Id==Str(data,"profileId")));Save(workspace with{Profiles=[..workspace.Profiles.Where(p=>p.Id!=Str(data,"profileId"))]});break;}
                case "saveSnippet":{var snippet=(JsonSerializer.Deserialize<Snippet>(data,Json.Options)??throw new ArgumentException("Missing command.")).Validated();Save(workspace with{Snippets=[..workspace.Snippets.Where(s=>s.Id!=snippet.Id),snippet]});break;}
                case "deleteSnippet":{Save(workspace with{Snippets=[..workspace.Snippets.Where(s=>s.Id!=Str(data,"snippetId"))]});break;}
                case "saveSettings":{Save(workspace with{Settings=JsonSerializer.Deserialize<Preferences>(data,Json.Options)!.Validated()});break;}
                case "pickKey":using(var dialog=new OpenFileDialog{Title="Choose an SSH private key",Filter="Private keys|*.*",CheckFileExists=true})result=dialog.ShowDialog(this)==DialogResult.OK?dialog.FileName:null;break;
                case "connect":result=await ConnectAsync(Str(data,"profileId"));break;
                case "disconnect":await DisconnectAsync(Str(data,"sessionId"));break;
                case "input":Session(data).Write(Convert.FromBase64String(Str(data,"bytes")));break;
                // GetUInt32 throws on negative or non-integer sizes.
                case "resize":await Session(data).ResizeAsync(data.GetProperty("cols").GetUInt32(),data.GetProperty("rows").GetUInt32());break;
                // The cap of eight means duplicate acks cannot grant more credits than the pump
                // started with; acks for unknown sessions are ignored.
                case "ack":if(outputCredits.TryGetValue(Str(data,"sessionId"),out var credits)&&credits.CurrentCount<8)credits.Release();break;
                case "listFiles":result=await Session(data).ListAsync(Str(data,"path"),shutdown.Token);break;
                case "upload":result=StartUpload(Session(data),Str(data,"path"));break;
                case "download":result=StartDownload(Session(data),Str(data,"path"),Str(data,"name"),data.GetProperty("size").GetInt64());break;
                // An unknown transfer id is ignored; a running transfer reports itself as
                // canceled.
                case "cancelTransfer":if(transfers.TryGetValue(Str(data,"transferId"),out var token))token.Cancel();break;
                case "mkdir":{string path=Guard.JoinRemote(Str(data,"path"),Str(data,"name"));await Session(data).FilesAsync(client=>{client.CreateDirectory(path);return true;},shutdown.Token);break;}
                // The new name stays in the same folder: for "/home/u/a.txt" the directory is
                // "/home/u/".
                case "rename":{string old=Guard.RemotePath(Str(data,"path"));string directory=old[..(old.LastIndexOf('/')+1)];string newPath=Guard.JoinRemote(directory,Str(data,"name"));await Session(data).FilesAsync(client=>{
                    // The check refuses a name that is already used, so a rename never replaces an
                    // item.
                    if(client.Exists(newPath)) throw new IOException("An item already exists with that name.");
                    client.RenameFile(old,newPath);
                    return true;}
                    ,shutdown.Token);break;}
                // The root and dot paths are refused before any prompt, and the prompt defaults to
                // No.
                case "deleteFile":{string path=Guard.RemotePath(Str(data,"path"));if(path=="/"||path=="."||path=="..")throw new ArgumentException("Cannot delete this path.");
                    if(MessageBox.Show(this,"Permanently delete this remote item?\n\n"+path+"\n\nOnly files and empty folders can be deleted. This cannot be undone.","Delete remote item",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes){
                        await Session(data).FilesAsync(client=>{
                            var attributes=client.GetAttributes(path);
                            // A symbolic link to a folder is deleted as a file, so the link is
                            // removed rather than its target.
                            if(attributes.IsDirectory&&!attributes.IsSymbolicLink)client.DeleteDirectory(path); else client.DeleteFile(path);
                            return true;}
                ,shutdown.Token);}
                    break;}
                // Only the workspace object is serialized; the trusted host key store is not part
                // of it.
                case "exportBackup":using(var dialog=new SaveFileDialog{Title="Export workspace (no credentials or trusted host keys)",Filter="BraneVan workspace|*.json",FileName="BraneVan-workspace.json"})if(dialog.ShowDialog(this)==DialogResult.OK)AtomicFile.Write(dialog.FileName,JsonSerializer.Serialize(workspace,Json.Options));break;
                case "importBackup":using(var dialog=new OpenFileDialog{Title="Import a version 2 workspace",Filter="BraneVan workspace|*.json"})if(dialog.ShowDialog(this)==DialogResult.OK){
                // The file is read with a 4,194,304-byte limit and parsed before the prompt. On
                // Yes the current workspace is written beside the store as a pre-import copy, then
                // replaced.
                var imported=WorkspaceStore.Parse(AtomicFile.Read(dialog.FileName,4_194_304L));if(MessageBox.Show(this,$"Replace saved connections ({imported.Profiles.Count}) and commands ({imported.Snippets.Count}) with this backup? Credentials and trusted host keys are not imported.","Import workspace",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes){AtomicFile.Write(store.PathName+".pre-import.json",JsonSerializer.Serialize(workspace,Json.Options));Save(imported);}
                }
                break;
                // Forgetting is refused while any open session uses the same host and port.
                case "forgetHost":{string host=Str(data,"host");int port=data.GetProperty("port").GetInt32();if(sessions.Values.Any(s=>s.Profile.Host==host&&s.Profile.Port==port))throw new InvalidOperationException("Close sessions to this host first.");
                if(MessageBox.Show(this,$"Remove the saved identity for {host}:{port}?\n\nVerify the next fingerprint independently before trusting this server again.","Forget host identity",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes){trust.Forget(host,port);SendState();}
                break;}
                // Transcripts over 150,000 characters fail with an error, and the prompt warns
                // before anything is written.
                case "exportTranscript":{string text=Str(data,"text");if(text.Length>150_000)throw new ArgumentException("Select a smaller transcript to export.");
                if(MessageBox.Show(this,"Terminal output may contain secrets. Save the visible scrollback as a plain text file?","Export transcript",MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes)using(var dialog=new SaveFileDialog{Filter="Text file|*.txt",FileName="BraneVan-transcript.txt"})if(dialog.ShowDialog(this)==DialogResult.OK)AtomicFile.Write(dialog.FileName,text);break;}
                // Returns an empty string when the clipboard holds no text.
                case "clipboardRead":result=Clipboard.ContainsText()?Clipboard.GetText():"";break;
                // Text over 150,000 characters is silently not copied, yet the request still
                // reports success.
                case "clipboardWrite":{string text=Str(data,"text");if(text.Length<=150_000)Clipboard.SetText(text);break;}
                default:throw new ArgumentException("Unsupported application request.");
            }
            // Actions that set no result answer with a null result.
            Send(new{type="response",id=requestId,ok=true,result});
        }
        catch(Exception ex){Send(new{type="response",id=requestId,ok=false,error=SafeError(ex)});}
    }
    /// <summary>
    /// Cancellations get a fixed message; other messages are cut to at most 1200 characters.
    /// </summary>
    private static string SafeError(Exception ex)=>ex is OperationCanceledException?"Operation canceled.":ex.Message[..Math.Min(ex.Message.Length,1200)];
}
