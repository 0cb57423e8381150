/*
 * Checks six arguments and the installer's size and SHA-256 hash, then asks the calling process
 * over a named pipe to close. Once that process exits, the installer is hashed again and started
 * through the shell. Any exception shows an error box and returns 1.
 */
using System.IO.Pipes;
using System.Threading.Tasks;

internal class Program
{
    static async Task<int> Main(string[] args)
    {
        try
        {
            // Argument order is installer path, caller PID, caller start time in UTC ticks,
            // installer length, hex SHA-256 and pipe name.
            if (args.Length != 6) throw new System.IO.InvalidDataException();
            var target = System.IO.Path.GetFullPath(args[0]);
            using var process = System.Diagnostics.Process.GetProcessById(
                int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture));
            // Matching the start time makes sure the PID still belongs to the same process and was
            // not reused.
            if (process.StartTime.ToUniversalTime().Ticks != long.Parse(args[2],
                System.Globalization.CultureInfo.InvariantCulture)) throw new System.IO.InvalidDataException();
            var expectedLength = long.Parse(args[3], System.Globalization.CultureInfo.InvariantCulture);
            var expectedHash = System.Convert.FromHexString(args[4]);
            // A SHA-256 digest is 32 bytes (64 hex characters); FromHexString has already thrown
            // on bad digits or odd length.
            if (expectedLength <= 0 || expectedHash.Length != 32 ||
                !args[5].StartsWith("FileTouch.Update.", System.StringComparison.Ordinal))
                throw new System.IO.InvalidDataException();
            // With FileShare.Read, no one can open the file for writing while this stream stays
            // open.
            using var installer = new System.IO.FileStream(
                target, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            if (installer.Length != expectedLength ||
                !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(installer), expectedHash))
                throw new System.IO.InvalidDataException();

            using var cancellation = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(45));
            await using var pipe = new NamedPipeClientStream(".", args[5],
                PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // One token covers connecting, the handshake and the wait for exit, so all of them
            // together must finish within 45 seconds.
            await pipe.ConnectAsync(cancellation.Token);
            await pipe.WriteAsync(new byte[] { 1 }, cancellation.Token);
            await pipe.FlushAsync(cancellation.Token);
            var ready = new byte[1];
            await pipe.ReadExactlyAsync(ready, cancellation.Token);
            // The caller must answer the request byte with 1 before the launcher waits for it to
            // exit.
            if (ready[0] != 1) throw new System.IO.InvalidDataException();
            await process.WaitForExitAsync(cancellation.Token);
            // Rewind, because the first hash read the stream to its end.
            installer.Position = 0;
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Security.Cryptography.SHA256.HashData(installer), expectedHash))
                throw new System.IO.InvalidDataException();
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
            return 0;
        }
        catch (System.Exception)
        {
            Native.MessageBox(0, "Не удалось запустить обновление FileTouch. " +
                                 "Откройте приложение и повторите попытку.",
                "Обновление FileTouch", 0x10);
            return 1;
        }
    }
}
