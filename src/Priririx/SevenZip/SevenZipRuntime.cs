/*
 * Runs 7-Zip command-line tools that are embedded in the assembly. On first use the tools are
 * copied into one temporary folder per process and then run as hidden child processes. Compress
 * packs a file into an LZMA2 archive, and ExtractToStream streams an archive's contents into a
 * caller's stream. The chained lazies create the folder once, before either tool is written, and a
 * process-exit handler deletes it. Both operations kill the tool on cancellation or error, and
 * report a non-zero exit code with the tool's stderr text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Priririx.SevenZip
{
    internal static class SevenZipRuntime
    {
        /// <summary>
        /// Thread-safe lazies, so each tool is written at most once per process, and 7z.dll is
        /// written before 7z.exe.
        /// </summary>
        private static readonly Lazy<string> DirectoryPath = new Lazy<string>(CreateDirectory, true);
        private static readonly Lazy<string> EncoderPath = new Lazy<string>(() => ExtractTool("7z.exe", "7z.dll"), true);
        private static readonly Lazy<string> DecoderPath = new Lazy<string>(() => ExtractTool("7zr.exe"), true);

        public static string ArchiveName(string fileName, string crc32, long size)
        {
            // Requires a bare file name with no directory part, a non-negative size and exactly
            // eight hex digits. For example, ("data.bin", "0A1B2C3D", 1024) gives
            // "data.bin.0a1b2c3d-1024.7z".
            if (string.IsNullOrEmpty(fileName) ||
                fileName != Path.GetFileName(fileName) ||
                size < 0 ||
                crc32 == null ||
                crc32.Length != 8 ||
                !crc32.All(c => c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F'))
                throw new InvalidDataException("Invalid archive name or checksum in the update manifest.");

            return fileName + "." + crc32.ToLowerInvariant() + "-" +
                size.ToString(CultureInfo.InvariantCulture) + ".7z";
        }

        private static string CreateDirectory()
        {
            // A new GUID-named folder per process, so FileMode.CreateNew in ExtractResource never
            // meets a file from another run.
            string directory = Path.Combine(Path.GetTempPath(), "Priririx-7zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Deletion is best effort, and any exception, such as a file that is still locked, is
            // ignored.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                try { Directory.Delete(directory, true); } catch { }
            };
            return directory;
        }

        private static string ExtractTool(string executable, string dependency = null)
        {
            // Reading DirectoryPath here creates the folder the first time either tool is needed.
            string directory = DirectoryPath.Value;
            if (dependency != null)
                ExtractResource(dependency, directory);
            ExtractResource(executable, directory);
            return Path.Combine(directory, executable);
        }

        private static void ExtractResource(string name, string directory)
        {
            string destination = Path.Combine(directory, name);
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("Priririx.SevenZip." + name))
            {
                if (input == null) throw new InvalidOperationException("Missing 7-Zip component: " + name);
                // CreateNew throws if the file exists, which relies on the lazies writing each
                // name only once.
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
            }
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        private static Process Start(string executable, string arguments, bool stdout)
        {
            // Stderr is always redirected so its text can go into failure messages, and stdout
            // only when the caller reads extracted data from it.
            Process process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = stdout,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(executable)
            });
            if (process == null) throw new InvalidOperationException("Could not start 7-Zip.");
            return process;
        }

        private static void Stop(Process process)
        {
            // Errors are swallowed because the process can exit between the check and Kill, and
            // Stop runs from both the token callback and finally.
            try { if (!process.HasExited) process.Kill(); } catch { }
        }

        public static void Compress(string source, string archive, CancellationToken token)
        {
            if (!Environment.Is64BitOperatingSystem)
                throw new PlatformNotSupportedException("Creating LZMA2 archives with a 192 MiB dictionary requires 64-bit Windows.");

            // The -- ends the switches, so archive or source paths that begin with '-' are read as
            // file names.
            string arguments = "a -t7z -m0=lzma2 -md=192m -mx=9 -mmt=1 -y -bso0 -bsp0 -bse2 -- " +
                Quote(archive) + " " + Quote(source);
            using (Process process = Start(EncoderPath.Value, arguments, false))
            using (token.Register(() => Stop(process)))
            {
                // Stderr is read in the background from the start so that a full pipe cannot stall
                // the tool while this thread waits for it to exit.
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                try
                {
                    // Polling every 100 ms lets cancellation be noticed promptly, alongside the
                    // registered callback that kills the process.
                    while (!process.WaitForExit(100))
                        token.ThrowIfCancellationRequested();
                    // Checked after exit because a kill by the token callback leaves a non-zero
                    // exit code that must be reported as cancellation, not as failure.
                    token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0)
                        throw new IOException("7-Zip compression failed: " + errorTask.GetAwaiter().GetResult());
                }
                finally { Stop(process); }
            }
        }

        public static void ExtractToStream(string archive, Stream output, long expectedSize, CancellationToken token)
        {
            // -so sends the extracted content to stdout, which is read below.
            string arguments = "x -so -bsp0 -bse2 -- " + Quote(archive);
            using (Process process = Start(DecoderPath.Value, arguments, true))
            using (token.Register(() => Stop(process)))
            {
                Task<string> errorTask = process.StandardError.ReadToEndAsync();
                try
                {
                    byte[] buffer = new byte[128 * 1024];
                    long total = 0;
                    int read;
                    while ((read = process.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        total += read;
                        // The check runs before each write, so output never exceeds expectedSize.
                        // For example, with 1000 expected and reads of 800 and 300, it throws at
                        // 1100 and the second block is never written.
                        if (total > expectedSize)
                            throw new InvalidDataException("Archive contains more data than expected.");
                        output.Write(buffer, 0, read);
                    }

                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                    if (process.ExitCode != 0)
                        throw new InvalidDataException("7-Zip extraction failed: " + errorTask.GetAwaiter().GetResult());
                    // Short output is detected only once the tool has exited successfully.
                    if (total != expectedSize)
                        throw new InvalidDataException("Archive size does not match the manifest.");
                }
                catch (Exception)
                    when (token.IsCancellationRequested)
                {
                    // A failure caused by the cancellation kill, such as a broken read or a
                    // non-zero exit, becomes an OperationCanceledException.
                    throw new OperationCanceledException(token);
                }
                finally { Stop(process); }
            }
        }
    }
}
