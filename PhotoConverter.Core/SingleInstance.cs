/*
 * Keeps one running copy per signed-in user: the constructor claims a per-user named mutex, and
 * the owner runs a named-pipe server for arguments from later launches. A later instance calls
 * SendToFirst, which sends its arguments as newline-joined UTF-8 ended by a NUL byte and waits for
 * a one-byte acknowledgement. The server splits the message and hands it to ArgumentsReceived
 * subscribers, queuing it in _pending until one subscribes; _gate guards the handler, the queue
 * and the listening flag. Dispose stops the server loop and releases the mutex.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PhotoConverter.Core;

/// <summary>Second Send To just forwards its files and exits; one window, one queue.</summary>
public sealed class SingleInstance : IDisposable
{
    private readonly string _name;
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _gate = new();
    private Action<string[]>? _handler;
    private readonly List<string[]> _pending = new();
    private bool _listening;
    /// <summary>
    /// The single byte the server writes back after handling a message; SendToFirst reports success
    /// only on seeing it.
    /// </summary>
    private const byte Ack = 6;

    public bool IsFirst { get; }

    /// <summary>Subscribing replays anything that arrived before the handler existed. Unsubscribing is safe.</summary>
    public event Action<string[]>? ArgumentsReceived
    {
        add
        {
            if (value is null) return;
            List<string[]> pending;
            // Attaching the handler and draining the queue under one lock means a message from
            // Deliver either lands in _pending before this copy or goes straight to the new
            // handler, never both or neither.
            lock (_gate) { _handler += value; pending = new(_pending); _pending.Clear(); }
            foreach (var args in pending) value(args);
        }
        remove { lock (_gate) _handler -= value; }
    }

    public SingleInstance(string appId)
    {
        _name = BuildName(appId);
        // With initiallyOwned true, the out flag tells whether this call created the mutex; the
        // Local\ prefix scopes the name to the current session.
        _mutex = new Mutex(true, @"Local\" + _name, out bool owned);
        IsFirst = owned;
    }

    /// <summary>One instance per signed-in user, so work never crosses an account boundary.</summary>
    public static string BuildName(string appId)
    {
        var account = Environment.UserDomainName + @"\" + Environment.UserName;
        // Upper-casing makes account names that differ only in case share one name; the first 6
        // bytes of SHA-256 give 12 hex digits, so the result is appId, a dash and 12 lowercase hex
        // characters.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(account.ToUpperInvariant()))[..6]);
        return $"{appId}-{hash.ToLowerInvariant()}";
    }

    public void StartListening()
    {
        if (!IsFirst) return;
        // The flag turns repeat calls into no-ops, so at most one server loop runs.
        lock (_gate) { if (_listening) return; _listening = true; }
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    // Only one server instance exists at a time and CurrentUserOnly refuses other
                    // users; a fresh stream is created for each client.
                    using var server = new NamedPipeServerStream(
                        _name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    // The five-second limit covers both reading the message and writing the
                    // acknowledgement, so a client that connects and stalls cannot hold up the
                    // next one.
                    timeout.CancelAfter(TimeSpan.FromSeconds(5));

                    using var message = new MemoryStream();
                    var chunk = new byte[4096];
                    bool complete = false;
                    while (!complete)
                    {
                        var read = await server.ReadAsync(chunk, timeout.Token).ConfigureAwait(false);
                        if (read == 0) break;                              // client went away
                        // Only the first NUL is used; any bytes after it in the chunk are dropped.
                        var end = Array.IndexOf(chunk, (byte)0, 0, read);  // NUL terminates the line
                        message.Write(chunk, 0, end >= 0 ? end : read);
                        complete = end >= 0;
                    }
                    // A connection that closes or times out before the NUL gets no
                    // acknowledgement, so the sender keeps retrying.
                    if (!complete) continue;                               // slow or silent client
                    // GetBuffer can be longer than the data, so only Length bytes are decoded;
                    // RemoveEmptyEntries drops blank lines, so "a\n\nb" yields two arguments.
                    var args = System.Text.Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Delivery happens before the acknowledgement, so when SendToFirst returns
                    // true the arguments have already been handled or queued.
                    if (args.Length > 0) Deliver(args);
                    await server.WriteAsync(new[] { Ack }, timeout.Token).ConfigureAwait(false);
                    await server.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { /* one bad client must not end the server */ }
                catch (Exception e)
                {
                    // Other errors are logged and the loop pauses 200 ms so a repeating failure
                    // does not spin.
                    AppPaths.Log($"Pipe server: {e.Message}");
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
        });
    }

    private void Deliver(string[] args)
    {
        Action<string[]>? handler;
        lock (_gate)
        {
            handler = _handler;
            // With no subscriber yet, the message waits in _pending for the add accessor to
            // replay.
            if (handler is null) { _pending.Add(args); return; }
        }
        // The handler runs outside the lock and its exceptions are logged, so a failing handler
        // cannot stop the pipe server.
        try { handler(args); }
        catch (Exception e) { AppPaths.Log($"Argument handler: {e.Message}"); }
    }

    /// <summary>Forwards the arguments to the first instance, retrying while it starts; true once it acknowledges.</summary>
    public bool SendToFirst(string[] args)
    {
        // Relative paths resolve against an unrelated working directory in the first
        // process, so send absolute paths. Options ride along untouched.
        var normalized = args.Select(a =>
        {
            // Arguments starting with -- are treated as options and pass through unchanged.
            if (a.StartsWith("--", StringComparison.Ordinal)) return a;
            // Only paths that exist are made absolute; others, and any that throw, are sent as
            // given.
            try { return File.Exists(a) || Directory.Exists(a) ? Path.GetFullPath(a) : a; }
            catch { return a; }
        }).ToArray();
        // Matches what the server parses: arguments joined by newlines and ended by a single NUL.
        var payload = System.Text.Encoding.UTF8.GetBytes(string.Join('\n', normalized) + '\0');
        // Passing -1 (ASFW_ANY) lets any process, the first instance included, bring its window to
        // the foreground.
        if (OperatingSystem.IsWindows())
            try { AllowSetForegroundWindow(-1); } catch { }
        var stopwatch = Stopwatch.StartNew();
        // Retries for up to 20 seconds in all, covering a first instance that owns the mutex but
        // has not started listening yet.
        while (stopwatch.Elapsed < TimeSpan.FromSeconds(20))
        {
            try
            {
                using var client = new NamedPipeClientStream(".", _name, PipeDirection.InOut,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Each attempt waits at most 400 ms to connect; a timeout throws and is caught
                // below.
                client.Connect(400);
                client.Write(payload, 0, payload.Length);
                client.Flush();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var ack = new byte[1];
                // Success needs exactly one byte equal to Ack within 3 seconds; a zero-byte read
                // or another byte falls through to the retry.
                if (client.ReadAsync(ack.AsMemory(0, 1), timeout.Token).AsTask().GetAwaiter().GetResult() == 1
                    && ack[0] == Ack) return true;
            }
            catch { /* wait for ownership: stale pipe, first run or cold shell */ }
            // The pause is 100 to 199 ms, randomized so several senders retrying together spread
            // out.
            Thread.Sleep(100 + Random.Shared.Next(100));
        }
        return false;
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Only the owner releases the mutex, and any error from releasing is ignored so disposal
        // still completes.
        try { if (IsFirst) _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
    }

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
}
