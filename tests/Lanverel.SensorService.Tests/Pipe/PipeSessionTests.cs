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
    private readonly string _pipe = "lanverel-test-" + Guid.NewGuid().ToString("N")[..8];
    private readonly HashSet<string> _before;
    private readonly UnixFileMode _rootMode;
    private readonly StringBuilder _output = new();

    [DllImport("libc", SetLastError = true)]
    private static extern int lremovexattr(string path, string name);

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public PipeSessionTests()
    {
        Directory.CreateDirectory(DataRoot);
        _before = Directory.EnumerateFileSystemEntries(DataRoot).ToHashSet();
        _rootMode = File.GetUnixFileMode(DataRoot);
    }

    public void Dispose()
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(DataRoot).Where(e => !_before.Contains(e)))
        {
            if (Directory.Exists(entry) && !File.GetAttributes(entry).HasFlag(FileAttributes.ReparsePoint))
                Directory.Delete(entry, recursive: true);
            else
                File.Delete(entry);
        }
        File.SetUnixFileMode(DataRoot, _rootMode);
        lremovexattr(DataRoot, "trusted.lanverel.sd");
    }

    private Process StartService()
    {
        var dll = typeof(PipeServer).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", [dll])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        start.Environment["LANVEREL_PIPE_NAME"] = _pipe;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipe);
        var waited = Stopwatch.StartNew();
        while (!File.Exists(socket))
        {
            Assert.False(process.HasExited, "the service ended at start:\n" + _output);
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(90), "no pipe after 90 s:\n" + _output);
            Thread.Sleep(200);
        }
        return process;
    }

    private async Task<(NamedPipeClientStream Pipe, JsonElement Reply)> ConnectAsync(bool rightKey)
    {
        var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(10_000);
        using var challenge = (await WireProtocol.ReadMessageAsync(pipe, default))!;
        Assert.Equal("handshake.challenge", challenge.RootElement.GetProperty("type").GetString());
        var nonce = Convert.FromBase64String(challenge.RootElement.GetProperty("nonce").GetString()!);
        var key = rightKey
            ? ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(DataRoot, "SensorService", "handshake.key")),
                null, DataProtectionScope.LocalMachine)
            : RandomNumberGenerator.GetBytes(32);
        var signature = HMACSHA256.HashData(key, nonce.Concat("lanverel-sensor-handshake-v1"u8.ToArray()).ToArray());
        await WireProtocol.WriteMessageAsync(pipe,
            new { Type = "handshake.response", Signature = Convert.ToBase64String(signature) }, default);
        using var reply = (await WireProtocol.ReadMessageAsync(pipe, default))!;
        return (pipe, reply.RootElement.Clone());
    }

    private static async Task<JsonElement> AskAsync(Stream pipe, string type, string id)
    {
        await WireProtocol.WriteMessageAsync(pipe, new { Type = type, Id = id }, default);
        using var reply = (await WireProtocol.ReadMessageAsync(pipe, default))!;
        return reply.RootElement.Clone();
    }

    [Fact]
    public async Task A_signed_client_is_served_a_wrong_signature_is_refused_and_the_host_stops_cleanly()
    {
        using var service = StartService();
        try
        {
            var (pipe, ok) = await ConnectAsync(rightKey: true);
            await using (pipe)
            {
                Assert.Equal("handshake.ok", ok.GetProperty("type").GetString());
                var unknown = await AskAsync(pipe, "noSuchVerb", "1");
                Assert.Equal(("snapshot.err", "1", "unknown_type"),
                    (unknown.GetProperty("type").GetString(), unknown.GetProperty("id").GetString(), unknown.GetProperty("code").GetString()));
                var status = await AskAsync(pipe, "recorderStatus", "2");
                Assert.Equal(("recorderStatus.ok", "2"), (status.GetProperty("type").GetString(), status.GetProperty("id").GetString()));
            }

            var (refused, err) = await ConnectAsync(rightKey: false);
            await using (refused)
            {
                Assert.Equal(("handshake.err", "signature_mismatch"), (err.GetProperty("type").GetString(), err.GetProperty("code").GetString()));
                Assert.Null(await WireProtocol.ReadMessageAsync(refused, default));
            }
        }
        finally
        {
            kill(service.Id, 15);
            Assert.True(service.WaitForExit(30_000), "the service did not stop on SIGTERM:\n" + _output);
        }
        service.WaitForExit();
        Assert.Equal(0, service.ExitCode);
        Assert.Contains("secured the service folder", _output.ToString());
        Assert.DoesNotContain("BackgroundService failed", _output.ToString());
    }
}
