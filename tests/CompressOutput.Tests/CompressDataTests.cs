/*
 * Tests for CompressData, which packs a folder's files into one archive and unpacks them into
 * another folder. Each test works in its own temporary folder: some round-trip real files through
 * Compress and Uncompress, while others build archives by hand with WriteArchive to feed
 * Uncompress input that Compress would not make.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace CompressOutput.Tests
{
    public class CompressDataTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh random root and no
        /// files are shared between tests.
        /// </summary>
        private readonly string m_Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(m_Root, name)).FullName;
        }

        /// <summary>
        /// Gzips a BinaryFormatter graph into Files.zip, letting tests craft archive contents
        /// directly.
        /// </summary>
        private string WriteArchive(object graph)
        {
            string archive = Path.Combine(m_Root, "Files.zip");
            using (GZipStream gzip = new GZipStream(File.Create(archive), CompressionMode.Compress))
            {
                new BinaryFormatter().Serialize(gzip, graph);
            }
            return archive;
        }

        [Fact]
        public void CompressThenUncompressRestoresTheFolderFilesAndDeletesTheArchive()
        {
            string source = Dir("source");
            File.WriteAllBytes(Path.Combine(source, "a.bin"), new byte[] { 0, 1, 2, 255 });
            File.WriteAllText(Path.Combine(source, "b.txt"), "hello");
            // The nested file tests that subfolders are not carried over: the check below expects
            // only a.bin and b.txt in the target.
            File.WriteAllText(Path.Combine(Dir("source/sub"), "c.txt"), "nested");
            string archive = Path.Combine(m_Root, "Files.zip");
            string target = Dir("target");

            CompressData.Compress(source, archive);
            CompressData.Uncompress(archive, target);

            Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(Path.Combine(target, "a.bin")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "b.txt")));
            Assert.Equal(new[] { "a.bin", "b.txt" }, Directory.GetFileSystemEntries(target).Select(Path.GetFileName).OrderBy(n => n));
            // A successful Uncompress is expected to remove the archive it read.
            Assert.False(File.Exists(archive));
        }

        [Fact]
        public void CompressOfAMissingFolderWritesNoArchive()
        {
            string archive = Path.Combine(m_Root, "Files.zip");

            CompressData.Compress(Path.Combine(m_Root, "missing"), archive);

            Assert.False(File.Exists(archive));
        }

        [Fact]
        public void UncompressSkipsAnEntryOutsideTheFolderAndWritesTheRest()
        {
            string target = Dir("target");
            // The first name climbs out of target; its file would land in m_Root, the parent,
            // which is what the final assertion checks.
            List<FileItem> items = new List<FileItem>
            {
                new FileItem { FileName = "../x.txt", m_Bytes = new List<byte> { 1 } },
                new FileItem { FileName = "plain.txt", m_Bytes = new List<byte> { 2 } }
            };

            CompressData.Uncompress(WriteArchive(items), target);

            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(Path.Combine(target, "plain.txt")));
            Assert.False(File.Exists(Path.Combine(m_Root, "x.txt")));
        }

        [Fact]
        public void UncompressRefusesATypeOutsideTheBinderList()
        {
            // A list of strings is not a FileItem list, so the binder should reject it while
            // deserializing.
            string archive = WriteArchive(new List<string> { "not a file" });

            Assert.Throws<SerializationException>(() => CompressData.Uncompress(archive, Dir("target")));
        }

        [Fact]
        public void UncompressOfAMissingArchiveWritesNothing()
        {
            string target = Dir("target");

            // A missing archive is expected to neither throw nor create anything in the target.
            CompressData.Uncompress(Path.Combine(m_Root, "missing.zip"), target);

            Assert.Empty(Directory.GetFileSystemEntries(target));
        }
    }
}
