/*
 * Bridges the app to a frontend process over stdout and stdin JSON lines, with small desktop-style
 * types (message box, file dialogs, clipboard, credential store) that each become a native
 * request. Request tags each request with a fresh id, writes it through Send, and blocks in the
 * EventLoop held in Context until Resolve completes the waiter stored under that id. Context must
 * be set before any Request or Invoke runs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BraneVan.Core;

namespace BraneVan.App;

// JSON utilities must know only about JSON and return rich structures, never an application type.
static class NativeHost
{
    internal static EventLoop? Context { get; set; }
    static readonly object outputGate = new();
    /// <summary>
    /// Maps request ids to waiters; Request's finally removes each entry, so a reply that arrives
    /// late or carries an unknown id is ignored by Resolve.
    /// </summary>
    static readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pending = new();

    public static void Send(object value)
    {
        // Web defaults give camelCase names, so members such as profile.Id go out as "id".
        string payload = JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // The lock keeps concurrent senders from interleaving their lines on stdout.
        lock (outputGate)
        {
            Console.Out.WriteLine(payload);
            Console.Out.Flush();
        }
    }

    // A synchronous request must not block the pipe reader, or its answer could never arrive.
    public static JsonElement Request(string kind, object data)
    {
        string id = Guid.NewGuid().ToString("N");
        // Asynchronous continuations keep the awaiting code off the thread that calls Resolve.
        TaskCompletionSource<JsonElement> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = waiter;
        try
        {
            Send(new { type = "native", id, kind, data });
            // Blocks until Resolve sets the result; on the loop's own thread, Wait keeps running
            // queued callbacks in the meantime.
            return Context!.Wait(waiter.Task);
        }
        finally { pending.TryRemove(id, out _); }
    }

    public static void Resolve(string id, JsonElement value)
    {
        if (pending.TryGetValue(id, out var waiter)) waiter.TrySetResult(value);
    }
}

class HostWindow
{
    // Like Windows Forms, a marshalled call reaches the owner even when launched from a
    // pipe-reading background task.
    protected T Invoke<T>(Func<T> action) => NativeHost.Context!.Invoke(action);
}

sealed class FormClosingEventArgs : EventArgs
{
    public bool Cancel { get; set; }
}

static class MessageBox
{
    public static DialogResult Show(HostWindow owner, string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button2)
    {
        // Native success is a JSON true, never a transport object that happens to be non-null.
        var value = NativeHost.Request("message", new
        {
            message,
            title,
            confirm = buttons == MessageBoxButtons.YesNo,
            icon = icon.ToString()
        });
        // Any reply other than JSON true, including false or null, maps to No.
        return value.ValueKind == JsonValueKind.True ? DialogResult.Yes : DialogResult.No;
    }
}

class OpenFileDialog : IDisposable
{
    public string Title { get; set; } = "Choose a file";
    public string Filter { get; set; } = "All files|*.*";
    public string FileName { get; set; } = "";
    public bool CheckFileExists { get; set; }
    public bool OverwritePrompt { get; set; }
    public DialogResult ShowDialog(HostWindow owner)
    {
        JsonElement value = NativeHost.Request("file", new { title = Title, filter = Filter, name = FileName, save = this is SaveFileDialog });
        // A non-string reply, such as null, counts as a cancel and leaves FileName unchanged.
        if (value.ValueKind != JsonValueKind.String) return DialogResult.Cancel;
        FileName = value.GetString()!;
        return DialogResult.OK;
    }
    public void Dispose() { }
}
/// <summary>
/// Differs only in the save flag that ShowDialog sends.
/// </summary>
sealed class SaveFileDialog : OpenFileDialog;

static class NativeDialogs
{
    public static string? Secret(HostWindow owner, string title, string detail, bool key)
    {
        JsonElement value = NativeHost.Request("secret", new { title, detail, key });
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}

static class Clipboard
{
    public static bool ContainsText() => true;
    /// <summary>
    /// GetString returns null for a JSON null reply, which becomes an empty string; other
    /// non-string kinds throw.
    /// </summary>
    public static string GetText() => NativeHost.Request("clipboardRead", new { }).GetString() ?? "";
    // Waits for the host result before returning.
    public static void SetText(string text) => NativeHost.Request("clipboardWrite", new { text });
}

static class CredentialStore
{
    static JsonElement Call(string kind, Profile profile, string? secret = null)
    {
        JsonElement value = NativeHost.Request(kind, new { profile.Id, profile.Host, profile.Port, profile.Username, secret });
        // If the reply is an object without "ok", GetProperty throws rather than reaching the
        // IOException.
        if (value.ValueKind != JsonValueKind.Object || !value.GetProperty("ok").GetBoolean())
            throw new IOException("The Linux keyring could not complete the operation. Unlock your keyring and try again.");
        return value;
    }
    /// <summary>
    /// A JSON null secret comes back as null.
    /// </summary>
    public static string? Get(Profile profile) => Call("credentialGet", profile).GetProperty("secret").GetString();
    public static void Save(Profile profile, string secret) => Call("credentialSave", profile, secret);
    public static void Forget(Profile profile) => Call("credentialClear", profile);
}
