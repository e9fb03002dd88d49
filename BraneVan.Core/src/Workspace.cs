/*
 * Holds the saved workspace (connection profiles, saved commands and preferences), the field
 * checks each record applies, and the store that keeps it as indented JSON in a data folder. Load
 * reads workspace.json under a size cap and hands it to Parse, which accepts only version 2, runs
 * every record's Validated and refuses duplicate IDs, turning Guard's ArgumentException into
 * InvalidDataException. Save serializes with the same options and goes through AtomicFile.Write.
 * Guard also joins a remote folder with a single name and turns a name into a usable local file
 * name.
 */
using System.Text;
using System.Text.Json;

namespace BraneVan.Core;

/// <summary>
/// The Web defaults write camelCase property names and match names case-insensitively on read, so
/// JSON such as "id" and "port" binds to the records' Id and Port.
/// </summary>
public static class Json{public static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){WriteIndented=true};}

public static class AtomicFile
{
    /// <summary>
    /// The size is checked before reading, so an oversized file is refused without being loaded; a
    /// file that does not exist throws from FileInfo.Length.
    /// </summary>
    public static string Read(string path,long maxBytes)=>new FileInfo(path).Length>maxBytes?throw new InvalidDataException($"{Path.GetFileName(path)} is larger than {maxBytes} bytes."):File.ReadAllText(path,Encoding.UTF8);
    /// <summary>
    /// The text goes to a temporary file beside the target, flushed to disk, which then replaces the
    /// target, so a failed write never leaves a half-written file.
    /// </summary>
    public static void Write(string path,string text)
    {
        // A fresh suffix per call keeps two writers off the same temporary file, and CreateNew
        // fails instead of reusing one that already exists.
        string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Flush(true) pushes the bytes through to disk before the move, so the replaced target is
        // never partly written; after a successful move the temporary path is gone, so the finally
        // only deletes it when writing or moving failed.
        try{using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write)){stream.Write(Encoding.UTF8.GetBytes(text));stream.Flush(true);}File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}

public static class Guard
{
    /// <summary>
    /// Null, empty or whitespace input returns the value (or "" for null) when optional and throws
    /// when required. Length counts UTF-16 chars. Control characters are refused, except newline,
    /// carriage return and tab when multiline is set: "a\nb" passes only with multiline true, and
    /// "a\0b" never passes.
    /// </summary>
    public static string Text(string? value,string name,int max,bool optional,bool multiline)
    {
        if(string.IsNullOrWhiteSpace(value))return optional?value??"":throw new ArgumentException($"{name} is required.");
        if(value.Length>max)throw new ArgumentException($"{name} must be at most {max} characters.");
        if(value.Any(c=>char.IsControl(c)&&!(multiline&&c is '\n' or '\r' or '\t')))throw new ArgumentException($"{name} contains control characters.");
        return value;
    }
    public static string RemotePath(string path)=>Text(path,"Remote path",4096,false,false);
    /// <summary>
    /// The parent is checked as a remote path and the name as a single line of at most 255 chars,
    /// then slashes, "." and ".." are refused. A slash is added only when missing: "/" and "x" give
    /// "/x", "/a" and "x" give "/a/x".
    /// </summary>
    public static string JoinRemote(string directory,string name)
    {
        string parent=RemotePath(directory);Text(name,"Name",255,false,false);
        if(name.Contains('/')||name is "." or "..")throw new ArgumentException("Name must be a single file or folder name.");
        return parent.EndsWith('/')?parent+name:parent+"/"+name;
    }
    /// <summary>
    /// Each character the platform forbids in file names becomes '_'; an empty result, "." or ".."
    /// becomes "download".
    /// </summary>
    public static string SafeLocalName(string name){string safe=string.Concat(name.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c));return safe is "" or "." or ".."?"download":safe;}
}

/// <summary>
/// A saved connection; a KeyPath means key authentication, an empty one means password.
/// </summary>
public sealed record Profile(string Id,string Name,string Host,int Port,string Username,string? KeyPath)
{
    /// <summary>
    /// KeyPath is the only optional field; returning the same instance lets Parse call it inside a
    /// Select and keep the Id.
    /// </summary>
    public Profile Validated()
    {
        Guard.Text(Id,"Profile ID",80,false,false);Guard.Text(Name,"Name",100,false,false);Guard.Text(Host,"Host",255,false,false);Guard.Text(Username,"Username",100,false,false);Guard.Text(KeyPath,"Key file",4096,true,false);
        return Port is <1 or >65535?throw new ArgumentException("Port must be between 1 and 65535."):this;
    }
}

public sealed record Snippet(string Id,string Name,string Command)
{
    /// <summary>
    /// Command is the only multiline field and allows up to 20000 characters.
    /// </summary>
    public Snippet Validated(){Guard.Text(Id,"Command ID",80,false,false);Guard.Text(Name,"Name",100,false,false);Guard.Text(Command,"Command",20000,false,true);return this;}
}

public sealed record Preferences(int FontSize=14,int ScrollbackLines=5000,int KeepAliveSeconds=30)
{
    /// <summary>
    /// The checks run in order and the first failure throws; the defaults 14, 5000 and 30 are all
    /// inside their ranges.
    /// </summary>
    public Preferences Validated()=>FontSize is <6 or >72?throw new ArgumentException("Font size must be between 6 and 72."):ScrollbackLines is <100 or >100000?throw new ArgumentException("Scrollback must be between 100 and 100000 lines."):KeepAliveSeconds is <5 or >3600?throw new ArgumentException("Keep-alive must be between 5 and 3600 seconds."):this;
}

public sealed record Workspace
{
    /// <summary>
    /// The default of 2 lets a new Workspace pass Parse's version check.
    /// </summary>
    public int Version{get;init;}=2;
    public IReadOnlyList<Profile> Profiles{get;init;}=[];
    public IReadOnlyList<Snippet> Snippets{get;init;}=[];
    public Preferences Settings{get;init;}=new();
}

public sealed class WorkspaceStore(string directory)
{
    public string PathName{get;}=Path.Combine(directory,"workspace.json");
    /// <summary>
    /// A missing file yields an empty default workspace; the cap is 4 MiB.
    /// </summary>
    public Workspace Load()=>File.Exists(PathName)?Parse(AtomicFile.Read(PathName,4_194_304L)):new();
    public void Save(Workspace value)=>AtomicFile.Write(PathName,JsonSerializer.Serialize(value,Json.Options));
    public static Workspace Parse(string json)
    {
        // JSON that is the literal null deserializes to null and is refused here.
        var value=JsonSerializer.Deserialize<Workspace>(json,Json.Options)??throw new InvalidDataException("Invalid workspace.");
        if(value.Version!=2)throw new InvalidDataException("Only a version 2 workspace can be opened.");
        try{value.Settings.Validated();
            // Validated runs as Distinct enumerates each list, so a bad field throws before the
            // duplicate check ends; fewer distinct IDs than records means a repeated ID.
            if(value.Profiles.Select(p=>p.Validated().Id).Distinct().Count()!=value.Profiles.Count||value.Snippets.Select(s=>s.Validated().Id).Distinct().Count()!=value.Snippets.Count)throw new InvalidDataException("The workspace has duplicate IDs.");}
        catch(ArgumentException error){throw new InvalidDataException("Invalid workspace: "+error.Message,error);}
        return value;
    }
}
