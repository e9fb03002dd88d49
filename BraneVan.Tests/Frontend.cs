/*
 * Plays the desktop frontend against the built program, with XDG_DATA_HOME pointed at a temporary
 * folder. A background thread parses each stdout line as JSON into a blocking queue; Next is its
 * only consumer, recording every message in Seen, answering native requests, collecting terminal
 * output and acking it, and returning the first message a predicate accepts. Call numbers each
 * request and waits for the response with that id; Ok and Fails assert on its ok flag. Answers
 * must be queued before the call that raises the prompt.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BraneVan.Tests;

/// <summary>
/// Starts the built program with its own data folder and plays the desktop frontend over its JSON
/// lines: keyring and clipboard in memory, and each confirmation, file dialog or secret prompt
/// answered from Answers in order (an unexpected prompt fails the test).
/// </summary>
sealed class Frontend : IDisposable
{
    public readonly string Home=Directory.CreateTempSubdirectory("branevan-").FullName;
    /// <summary>
    /// The folder the program uses under XDG_DATA_HOME; it is created before start so prepare can
    /// seed files there.
    /// </summary>
    public string DataDirectory=>Path.Combine(Home,"BraneVanTerminal","v2");
    public readonly Queue<object?> Answers=new();
    public readonly Dictionary<string,string?> Keyring=[];
    public readonly List<JsonElement> Seen=[];
    public readonly StringBuilder Terminal=new();
    public readonly Process Process;
    /// <summary>
    /// CompleteAdding at the end of stdout ends Next's loop, which then throws that the program
    /// ended.
    /// </summary>
    private readonly BlockingCollection<JsonElement> lines=new();
    private string clipboard="";
    /// <summary>
    /// Last request id; only Call increments it.
    /// </summary>
    private int next;

    public Frontend(Action<string>? prepare=null)
    {
        // prepare runs before the process starts, so seeded files are in place at start-up.
        Directory.CreateDirectory(DataDirectory);prepare?.Invoke(DataDirectory);
        var start=new ProcessStartInfo("dotnet",[Path.Combine(AppContext.BaseDirectory,"BraneVan.App.dll")]){RedirectStandardInput=true,RedirectStandardOutput=true};
        start.Environment["XDG_DATA_HOME"]=Home;
        Process=Process.Start(start)!;
        // Clone gives each stored element its own copy, independent of the parsed document.
        new Thread(()=>{while(Process.StandardOutput.ReadLine() is {} line)lines.Add(JsonDocument.Parse(line).RootElement.Clone());lines.CompleteAdding();}){IsBackground=true}.Start();
    }

    public static string Type(JsonElement message)=>message.GetProperty("type").GetString()!;
    public void Send(object value){Process.StandardInput.WriteLine(JsonSerializer.Serialize(value));Process.StandardInput.Flush();}
    /// <summary>
    /// Ids go "1", "2" and so on, and data defaults to an empty object; messages that arrive before
    /// the response still land in Seen.
    /// </summary>
    public JsonElement Call(string action,object? data=null){string id=(++next).ToString();Send(new{id,action,data=data??new{}});return Next(m=>Type(m)=="response"&&m.GetProperty("id").GetString()==id);}
    public JsonElement Ok(string action,object? data=null){var response=Call(action,data);Assert.True(response.GetProperty("ok").GetBoolean(),response.ToString());return response.GetProperty("result");}
    public string Fails(string action,object? data=null){var response=Call(action,data);Assert.False(response.GetProperty("ok").GetBoolean());return response.GetProperty("error").GetString()!;}
    /// <summary>
    /// Only native "message" requests, as "title: message", in the order they arrived.
    /// </summary>
    public IEnumerable<string> Prompts=>Seen.Where(m=>Type(m)=="native"&&m.GetProperty("kind").GetString()=="message").Select(m=>m.GetProperty("data").GetProperty("title").GetString()+": "+m.GetProperty("data").GetProperty("message").GetString());
    /// <summary>
    /// The most recent state message seen so far; Last throws if there has been none.
    /// </summary>
    public JsonElement State=>Seen.Last(m=>Type(m)=="state");
    /// <summary>
    /// Pumps every message until the collected terminal text contains text.
    /// </summary>
    public void WaitForOutput(string text){while(!Terminal.ToString().Contains(text))Next(_=>true);}
    public int WaitForExit(){Assert.True(Process.WaitForExit(20000));return Process.ExitCode;}

    /// <summary>
    /// Each call waits at most 60 seconds, then throws OperationCanceledException. Native replies
    /// and output acks go out before the match check, so a matched native message has already been
    /// answered.
    /// </summary>
    public JsonElement Next(Func<JsonElement,bool> match)
    {
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(60));
        foreach(var message in lines.GetConsumingEnumerable(timeout.Token))
        {
            Seen.Add(message);
            if(Type(message)=="native")Send(new{nativeReply=message.GetProperty("id").GetString(),value=Answer(message.GetProperty("kind").GetString()!,message.GetProperty("data"))});
            // Every output message is decoded from base64 as UTF-8 and acked with its session ID.
            if(Type(message)=="output"){Terminal.Append(Encoding.UTF8.GetString(Convert.FromBase64String(message.GetProperty("bytes").GetString()!)));Send(new{id="ack",action="ack",data=new{sessionId=message.GetProperty("sessionId").GetString()}});}
            if(match(message))return message;
        }
        throw new InvalidOperationException("The program ended.");
    }

    /// <summary>
    /// Credential saves and clears change Keyring, and every kind starting with "credential"
    /// replies ok with the stored secret for the ID, or null. Clipboard requests use the local
    /// text, and a message that needs no confirmation is answered true. Every other request, such
    /// as a confirmation, file dialog or secret prompt, takes the next queued answer; an empty
    /// queue throws and fails the test.
    /// </summary>
    private object? Answer(string kind,JsonElement data)
    {
        string Id()=>data.GetProperty("id").GetString()!;
        switch(kind)
        {
            case "credentialSave":Keyring[Id()]=data.GetProperty("secret").GetString();break;
            case "credentialClear":Keyring.Remove(Id());break;
            case "clipboardWrite":clipboard=data.GetProperty("text").GetString()!;return null;
            case "clipboardRead":return clipboard;
            case "message" when !data.GetProperty("confirm").GetBoolean():return true;
        }
        return kind.StartsWith("credential")?new{ok=true,secret=Keyring.GetValueOrDefault(Id())}:Answers.Dequeue();
    }

    /// <summary>
    /// Kills the whole process tree if it is still running, then deletes Home along with the
    /// program's data.
    /// </summary>
    public void Dispose(){if(!Process.HasExited)Process.Kill(true);Process.Dispose();Directory.Delete(Home,true);}
}
