/*
 * Runs the update launcher's Main in this process and checks its six arguments and pipe handshake.
 * Each test makes a shell-script installer that marks its own run and a named pipe server with a
 * fresh name. Bad arguments must be refused before the launcher connects. Valid ones must lead to
 * a one-byte exchange, a wait for the caller process to exit, and then the installer's start,
 * unless the installer changed meanwhile.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;

namespace ZenneDor.Tests.Launcher;

// The launcher runs through its own Main in this process. Its error box is user32's, so here a
// refusal (exit 1 on Windows) shows as the DllNotFoundException that showing the box throws.
public class UpdateLauncherTests
{
    /// <summary>
    /// Main is a non-public static method returning Task&lt;int&gt;; the array goes in as its
    /// single string[] argument.
    /// </summary>
    static Task<int> Run(string[] args) => (Task<int>)Assembly.Load("FileTouch.UpdateLauncher").GetType("Program")!
        .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args])!;

    /// <summary>
    /// A single instance for the current user only; asynchronous, so waiting for a client can be
    /// cancelled.
    /// </summary>
    static NamedPipeServerStream Server(string name) => new(name, PipeDirection.InOut, 1,
        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    // An "installer" script that leaves a mark when it runs, and the six arguments the app passes.
    static (string Installer, string Pipe) Setup()
    {
        var installer = Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.sh");
        // $0 is the script's own path, so a run leaves "setup.sh.ran" beside it.
        File.WriteAllText(installer, "#!/bin/sh\ntouch \"$0.ran\"\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return (installer, "FileTouch.Update." + Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// In order: installer path, caller id, caller start time as UTC ticks, installer size, SHA-256
    /// as hex, pipe name.
    /// </summary>
    static string[] Args(string installer, Process caller, string pipe) =>
    [
        installer, caller.Id.ToString(), caller.StartTime.ToUniversalTime().Ticks.ToString(),
        new FileInfo(installer).Length.ToString(), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))), pipe
    ];

    [Theory]
    [InlineData(5, "")]
    [InlineData(3, "1")]
    [InlineData(4, "0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task Wrong_count_length_or_hash_is_refused_before_the_pipe(int index, string value)
    {
        var (installer, pipe) = Setup();
        await using var server = Server(pipe);
        using var self = Process.GetCurrentProcess();
        var args = Args(installer, self, pipe);
        // Index 5 cuts the list to five arguments; otherwise the size or hash is replaced with one
        // that does not match the file.
        if (index == 5) args = args[..5]; else args[index] = value;
        await Assert.ThrowsAsync<DllNotFoundException>(() => Run(args));
        // No client within 300 ms shows the launcher stopped before opening the pipe.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            server.WaitForConnectionAsync(new CancellationTokenSource(300).Token));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Installer_starts_after_handshake_and_caller_exit_unless_changed_meanwhile(bool changed)
    {
        var (installer, pipe) = Setup();
        // A sleeping process stands as the caller, so the test decides when it exits.
        using var caller = Process.Start("sleep", "30");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Task<int> launcher;
        await using (var server = Server(pipe))
        {
            launcher = Run(Args(installer, caller, pipe));
            await server.WaitForConnectionAsync(timeout.Token);
            var ready = new byte[1];
            // The launcher sends 1 when ready and the test answers with 1.
            await server.ReadExactlyAsync(ready, timeout.Token);
            Assert.Equal(1, ready[0]);
            await server.WriteAsync(new byte[] { 1 }, timeout.Token);
            await server.FlushAsync(timeout.Token);
        }
        await Task.Delay(300);
        // Even with the pipe closed, the launcher keeps waiting while the caller still runs.
        Assert.False(launcher.IsCompleted); // it waits for the caller to exit
        // Rewriting the script changes its size and hash after the handshake, so the launcher must
        // check the file again after the caller exits.
        if (changed) File.WriteAllText(installer, "#!/bin/sh\ntouch \"$0.bad\"\n");
        caller.Kill();
        if (changed) { await Assert.ThrowsAsync<DllNotFoundException>(() => launcher); return; }
        Assert.Equal(0, await launcher);
        // The installer runs as its own process, so its mark is polled for up to 50 × 100 ms.
        for (var i = 0; i < 50 && !File.Exists(installer + ".ran"); i++) await Task.Delay(100);
        Assert.True(File.Exists(installer + ".ran"));
    }
}
