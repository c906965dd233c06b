/*
 * Tests for SevenZipRuntime's archive naming, compression and extraction. Each test instance
 * creates a unique temporary directory in its constructor and deletes it recursively in Dispose.
 * Pack writes content to data.bin, names the archive with ArchiveName and compresses it there. The
 * tests then check round trips, size mismatches, non-archive input and cancellation.
 */
using System;
using System.IO;
using System.Threading;
using Priririx.SevenZip;
using Xunit;

namespace Updater.Tests
{
    public class SevenZipRuntimeTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
        /// directory.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "Updater.Tests-" + Guid.NewGuid().ToString("N"));

        public SevenZipRuntimeTests()
        {
            Directory.CreateDirectory(directory);
        }

        public void Dispose()
        {
            Directory.Delete(directory, true);
        }

        private string Pack(byte[] content)
        {
            string source = Path.Combine(directory, "data.bin");
            File.WriteAllBytes(source, content);
            // The name uses the content length, so 307200 bytes gives
            // "data.bin.0a1b2c3d-307200.7z".
            string archive = Path.Combine(directory, SevenZipRuntime.ArchiveName("data.bin", "0A1B2C3D", content.Length));
            SevenZipRuntime.Compress(source, archive, CancellationToken.None);
            return archive;
        }

        private static byte[] Content()
        {
            // 300 KiB, that is 307200 bytes, filled from a generator seeded with 1, so every run
            // produces the same bytes.
            byte[] content = new byte[300 * 1024];
            new Random(1).NextBytes(content);
            return content;
        }

        [Fact]
        public void ArchiveNameJoinsNameChecksumAndSize()
        {
            // The checksum is lowercased and joined as name.checksum-size.7z.
            Assert.Equal("data.bin.0a1b2c3d-1024.7z", SevenZipRuntime.ArchiveName("data.bin", "0A1B2C3D", 1024));
        }

        /// <summary>
        /// Each case breaks one rule: a directory in the name, a negative size, or the non-hex
        /// character g in the checksum.
        /// </summary>
        [Theory]
        [InlineData(@"dir/data.bin", "0a1b2c3d", 1024)]
        [InlineData("data.bin", "0a1b2c3d", -1)]
        [InlineData("data.bin", "0a1b2c3g", 1024)]
        public void ArchiveNameRefusesBadNameSizeOrChecksum(string fileName, string crc32, long size)
        {
            Assert.Throws<InvalidDataException>(() => SevenZipRuntime.ArchiveName(fileName, crc32, size));
        }

        [Fact]
        public void CompressThenExtractGivesBackTheSameBytes()
        {
            byte[] content = Content();
            string archive = Pack(content);
            MemoryStream output = new MemoryStream();
            SevenZipRuntime.ExtractToStream(archive, output, content.Length, CancellationToken.None);
            Assert.Equal(content, output.ToArray());
        }

        [Fact]
        public void ExtractRefusesArchivesThatHoldMoreOrLessThanExpected()
        {
            byte[] content = Content();
            string archive = Pack(content);
            MemoryStream more = new MemoryStream();
            // With one byte fewer expected, extraction fails and the output holds less than the
            // whole content.
            Exception error = Assert.Throws<InvalidDataException>(() => SevenZipRuntime.ExtractToStream(archive, more, content.Length - 1, CancellationToken.None));
            Assert.Contains("more data", error.Message);
            Assert.True(more.Length < content.Length);
            // With one byte more expected, the error reports a mismatch instead.
            error = Assert.Throws<InvalidDataException>(() => SevenZipRuntime.ExtractToStream(archive, new MemoryStream(), content.Length + 1, CancellationToken.None));
            Assert.Contains("does not match", error.Message);
        }

        [Fact]
        public void ExtractReportsAFileThatIsNotAnArchive()
        {
            // The name and the size 4 match the four bytes of "text", so the failure can only come
            // from 7-Zip reading the file.
            string archive = Path.Combine(directory, "data.bin.0a1b2c3d-4.7z");
            File.WriteAllText(archive, "text");
            Exception error = Assert.Throws<InvalidDataException>(() => SevenZipRuntime.ExtractToStream(archive, new MemoryStream(), 4, CancellationToken.None));
            Assert.StartsWith("7-Zip extraction failed: ", error.Message);
        }

        [Fact]
        public void CancelledTokenStopsBothJobs()
        {
            string archive = Pack(Content());
            MemoryStream output = new MemoryStream();
            // The token is already cancelled, and output.Length is 0 here.
            CancellationToken cancelled = new CancellationToken(true);
            Assert.Throws<OperationCanceledException>(() => SevenZipRuntime.ExtractToStream(archive, output, output.Length, cancelled));
            Assert.Equal(0, output.Length);
            string other = Path.Combine(directory, "other.7z");
            Assert.Throws<OperationCanceledException>(() => SevenZipRuntime.Compress(archive, other, cancelled));
        }
    }
}
