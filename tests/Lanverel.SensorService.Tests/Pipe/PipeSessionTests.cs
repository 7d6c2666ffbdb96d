/*
 * Runs the built service as a child process through dotnet, on a random pipe name, and talks to it
 * as a client does. The client reads the challenge and answers with an HMAC-SHA256 over the nonce
 * and label, then sends typed requests and matches each reply by its id. The constructor records
 * the data root's entries and mode. Dispose removes only what appeared since, restores the mode,
 * drops one extended attribute and deletes the pipe's socket file. The process is stopped with
 * SIGTERM and must exit with code 0.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Lanverel.SensorService.Tests.Pipe;

/// <summary>
/// The service started as the README starts it (the composed host of Program.cs, as root, on the
/// fixed data root) on a private pipe name: a signed handshake, requests, a refused signature, and a
/// clean stop.
/// </summary>
[Collection("DataRoot")]
public sealed class PipeSessionTests : IDisposable
{
    private const string DataRoot = "/usr/share/Lanverel";
    /// <summary>
    /// Eight hex characters of a new GUID keep the pipe name apart from other runs and from the
    /// default name.
    /// </summary>
    private readonly string _pipe = "lanverel-test-" + Guid.NewGuid().ToString("N")[..8];
    private readonly HashSet<string> _before;
    private readonly UnixFileMode _rootMode;
    /// <summary>
    /// Collects the service's stdout and stderr for failure messages and for the final log checks.
    /// The output handlers run on other threads, hence the locks around it.
    /// </summary>
    private readonly StringBuilder _output = new();
    // Bounds every pipe read and write, so a service that stops answering fails the test instead of hanging it.
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token;

    [DllImport("libc", SetLastError = true)]
    private static extern int lremovexattr(string path, string name);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public PipeSessionTests()
    {
        Directory.CreateDirectory(DataRoot);
        // Entries already present are left alone by Dispose, so existing files on this fixed root
        // survive the test.
        _before = Directory.EnumerateFileSystemEntries(DataRoot).ToHashSet();
        _rootMode = File.GetUnixFileMode(DataRoot);
    }

    public void Dispose()
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(DataRoot).Where(e => !_before.Contains(e)))
        {
            // A link to a directory is deleted as a file, so its target's contents are never
            // removed recursively.
            if (Directory.Exists(entry) && !File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                Directory.Delete(entry, recursive: true);
            else
                File.Delete(entry);
        }
        File.SetUnixFileMode(DataRoot, _rootMode);
        // lremovexattr acts on the path itself without following a link. Its result is not
        // checked, so an attribute that was never set is no problem.
        lremovexattr(DataRoot, "trusted.lanverel.sd");
        // On Unix, .NET named pipes are Unix domain sockets in the temp folder with the
        // CoreFxPipe_ prefix, and the socket file can outlive the service.
        File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipe));
    }

    private Process StartService()
    {
        var dll = typeof(PipeServer).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", [dll])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        // The service takes its pipe name from this variable, which keeps the test off the default
        // pipe.
        start.Environment["LANVEREL_PIPE_NAME"] = _pipe;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipe);
        var waited = Stopwatch.StartNew();
        // The socket file's appearance is the sign that the server listens. Polling stops early if
        // the process exits and gives up after 90 seconds.
        while (!File.Exists(socket) && !process.HasExited && waited.Elapsed < TimeSpan.FromSeconds(90))
            Thread.Sleep(200);
        if (File.Exists(socket))
            return process;
        // A service still running without a pipe is killed before the failure, so it does not
        // outlive the test.
        if (!process.HasExited) process.Kill();
        Assert.Fail("the service gave no pipe:\n" + _output);
        return process;
    }

    private async Task<(NamedPipeClientStream Pipe, JsonElement Reply)> ConnectAsync(bool rightKey)
    {
        var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(_ct);
        using var challenge = (await WireProtocol.ReadMessageAsync(pipe, _ct))!;
        Assert.Equal("handshake.challenge", challenge.RootElement.GetProperty("type").GetString());
        var nonce = Convert.FromBase64String(challenge.RootElement.GetProperty("nonce").GetString()!);
        // The right key is the service's handshake.key, unprotected with machine scope. The wrong
        // key is 32 random bytes.
        var key = rightKey
            ? ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(DataRoot, "SensorService", "handshake.key")),
                null, DataProtectionScope.LocalMachine)
            : RandomNumberGenerator.GetBytes(32);
        // The signed data is the nonce followed by the label's UTF-8 bytes.
        var signature = HMACSHA256.HashData(key, nonce.Concat("lanverel-sensor-handshake-v1"u8.ToArray()).ToArray());
        await WireProtocol.WriteMessageAsync(pipe,
            new { Type = "handshake.response", Signature = Convert.ToBase64String(signature) }, _ct);
        using var reply = (await WireProtocol.ReadMessageAsync(pipe, _ct))!;
        // Clone copies the element out of the document, which is disposed when this method
        // returns.
        return (pipe, reply.RootElement.Clone());
    }

    private async Task<JsonElement> AskAsync(Stream pipe, string type, string id)
    {
        await WireProtocol.WriteMessageAsync(pipe, new { Type = type, Id = id }, _ct);
        using var reply = (await WireProtocol.ReadMessageAsync(pipe, _ct))!;
        // Each reply must echo its request id, so a reply to an earlier request cannot pass for
        // this one.
        Assert.Equal(id, reply.RootElement.GetProperty("id").GetString());
        return reply.RootElement.Clone();
    }

    private static string? Str(JsonElement reply, string name) =>
        reply.TryGetProperty(name, out var value) ? value.GetString() : null;

    /// <summary>The sampler's sequence number the snapshot carries, or -1 before its first sample.</summary>
    private static long Seq(JsonElement snapshot) =>
        snapshot.GetProperty("payload").TryGetProperty("sample", out var sample) && sample.ValueKind == JsonValueKind.Object
            ? sample.GetProperty("seq").GetInt64() : -1;

    [Fact]
    public async Task A_signed_client_is_served_a_wrong_signature_is_refused_and_the_host_stops_cleanly()
    {
        using var service = StartService();
        try
        {
            var (pipe, ok) = await ConnectAsync(rightKey: true);
            await using (pipe)
            {
                Assert.Equal("handshake.ok", Str(ok, "type"));
                var unknown = await AskAsync(pipe, "noSuchVerb", "1");
                // An unknown verb is answered with snapshot.err and code unknown_type, and the
                // session stays open for the following requests.
                Assert.Equal(("snapshot.err", "unknown_type"), (Str(unknown, "type"), Str(unknown, "code")));
                Assert.Equal("recorderStatus.ok", Str(await AskAsync(pipe, "recorderStatus", "2"), "type"));

                // The second CPU boost test inside its 60 s window is refused for its cooldown.
                Assert.Equal("cpuBoost.ok", Str(await AskAsync(pipe, "cpuBoost", "3"), "type"));
                var again = await AskAsync(pipe, "cpuBoost", "4");
                Assert.Equal(("cpuBoost.err", "cooldown"), (Str(again, "type"), Str(again, "code")));

                // The sampler keeps sampling: a snapshot about 1.2 s later carries a later sample
                // (asked again a few times, as a loaded machine may miss a pass).
                var first = Seq(await AskAsync(pipe, "snapshot", "5"));
                var later = first;
                for (var i = 0; i < 10 && later <= first; i++)
                {
                    await Task.Delay(1200, _ct);
                    var snapshot = await AskAsync(pipe, "snapshot", "6");
                    Assert.Equal("snapshot.ok", Str(snapshot, "type"));
                    later = Seq(snapshot);
                }
                Assert.True(later > first, $"the sample seq stayed at {first}");
            }

            var (refused, err) = await ConnectAsync(rightKey: false);
            await using (refused)
            {
                Assert.Equal(("handshake.err", "signature_mismatch"), (Str(err, "type"), Str(err, "code")));
                // After signature_mismatch the service closes the pipe, so the next read sees the
                // end of the stream as null.
                Assert.Null(await WireProtocol.ReadMessageAsync(refused, _ct));
            }
        }
        finally
        {
            // Signal 15 is SIGTERM. The service gets 30 seconds to exit before it is killed, and
            // failing to stop fails the test with the captured output.
            kill(service.Id, 15);
            var stopped = service.WaitForExit(30_000);
            if (!stopped) service.Kill();
            Assert.True(stopped, "the service did not stop on SIGTERM:\n" + _output);
        }
        // The untimed WaitForExit also waits for the redirected output to drain, so the log checks
        // below see every line.
        service.WaitForExit();
        Assert.Equal(0, service.ExitCode);
        Assert.Contains("secured the service folder", _output.ToString());
        // The .NET host logs BackgroundService failed when a background service throws, so its
        // absence shows none did during the run.
        Assert.DoesNotContain("BackgroundService failed", _output.ToString());
    }
}
