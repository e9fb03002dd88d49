using System.Collections.Concurrent;
using System.Text.Json;
using BraneVan.App;

static class Program
{
    static void Main(string[] args)
    {
        // The main thread owns this loop; Invoke and Wait compare against the thread that
        // constructed it, so it must be created here.
        EventLoop context = new();
        SynchronizationContext.SetSynchronizationContext(context);
        // Set before any window code runs, because native requests dereference this context
        // without a null check.
        NativeHost.Context = context;
        try
        {
            MainWindow window = new(args);
            _ = Task.Run(async () =>
            {
                try
                {
                    // Every frontend request is handled in receive order on the dispatcher.
                    // A fixed worker pool can deadlock because those handlers often block on Wait().
                    while (await Console.In.ReadLineAsync() is { } line)
                    {
                        // Oversized lines are dropped unparsed and never answered, so a reply that
                        // long leaves its waiter pending.
                        if (line.Length > 250000) continue;
                        using JsonDocument payload = JsonDocument.Parse(line);
                        JsonElement root = payload.RootElement;
                        // Replies are resolved on the reader thread, not posted, because a
                        // dispatcher handler may be blocked in Wait for this very answer.
                        if (root.TryGetProperty("nativeReply", out JsonElement id))
                        {
                            // Clone detaches the value from the JsonDocument, which is disposed
                            // when this iteration ends.
                            NativeHost.Resolve(id.GetString()!, root.GetProperty("value").Clone());
                        }
                        else if (root.TryGetProperty("close", out _))
                            context.Post(_ => window.RequestClose(), null);
                        else
                            context.Post(async _ => await window.HandleMessageAsync(line), null);
                    }
                }
                catch (Exception error)
                {
                    // A malformed line ends the whole reader, and the finally block then exits the
                    // process.
                    Console.Error.WriteLine(error.Message);
                }
                finally
                {
                    // Once the frontend pipe ends, the process ends with it.
                    Environment.Exit(0);
                }
            });
            // Blocks the main thread for the process lifetime; the queue is never completed, so
            // exit happens only through Environment.Exit.
            context.Run();
        }
        catch (Exception error)
        {
            NativeHost.Send(new { type = "fatal", message = "BraneVan could not start. Your saved data has not been reset.\n\n" + error.Message });
            Environment.ExitCode = 1;
        }
    }
}

sealed class EventLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback callback, object? state)> queue = new();
    readonly int owner = Environment.CurrentManagedThreadId;
    public override void Post(SendOrPostCallback callback, object? state) => queue.Add((callback, state));
    public T Invoke<T>(Func<T> action)
    {
        // Running inline on the owner avoids posting to a queue that the same thread would then
        // block on.
        if (Environment.CurrentManagedThreadId == owner) return action();
        TaskCompletionSource<T> result = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(_ =>
        {
            try { result.SetResult(action()); }
            catch (Exception error) { result.SetException(error); }
        }, null);
        // From another thread this blocks until the dispatcher runs the action, rethrowing its
        // exception.
        return result.Task.GetAwaiter().GetResult();
    }
    public T Wait<T>(Task<T> task)
    {
        // UI handlers stay ordered on the dispatcher but remain free to service queued callbacks.
        if (Environment.CurrentManagedThreadId == owner)
            while (!task.IsCompleted)
                if (queue.TryTake(out var work, 25)) Execute(work);
        return task.GetAwaiter().GetResult();
    }
    public void Run()
    {
        foreach (var work in queue.GetConsumingEnumerable())
            Execute(work);
    }
    static void Execute((SendOrPostCallback callback, object? state) work)
    {
        // A handler's exception is reported and the loop goes on, so it neither aborts the handler
        // waiting in Wait nor reaches Main's start-up catch.
        try { work.callback(work.state); }
        catch (Exception error) { Console.Error.WriteLine(error.Message); }
    }
}
