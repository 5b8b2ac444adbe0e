using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using RecoverySD.Actions;
using Xunit;

namespace RecoverySD.Tests
{
    [Collection("CurrentDirectory")]
    public class ActionsTests : IDisposable
    {
        readonly WorkDir dir = new WorkDir();

        public void Dispose()
        {
            dir.Dispose();
        }

        static AppAction Parse(string type, string function, params (string Name, string Value)[] parameters)
        {
            return new AppAction(new XElement("Action", new XAttribute("Order", "1"),
                new XElement("Name", "test"),
                new XElement("Function", new XAttribute("Type", type), function),
                new XElement("Parameters", parameters.Select(p =>
                    new XElement("Parameter", new XAttribute("Name", p.Name), p.Value)))));
        }

        static void Run(string function, params (string Name, string Value)[] parameters)
        {
            Parse("internal", function, parameters).Execute();
        }

        void Zip(string name, params string[] entries)
        {
            using (var zip = ZipFile.Open(Path.Combine(dir.Root, name), ZipArchiveMode.Create))
                foreach (var entry in entries)
                    using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        writer.Write(entry);
        }

        [Fact]
        public void UnzipAllExtractsOnlyArchivesMatchingFileMask()
        {
            Zip("system.zip", "boot/kernel.img");
            Zip("other.zip", "other.txt");

            Run("Unzip.All", ("FileMask", "sys*.zip"));

            Assert.Equal("boot/kernel.img", File.ReadAllText(Path.Combine(dir.Root, "boot", "kernel.img")));
            Assert.False(File.Exists(Path.Combine(dir.Root, "other.txt")));
        }

        [Fact]
        public void UnzipAllSeparateGivesEachArchiveItsOwnFolder()
        {
            Zip("a.zip", "same.txt");
            Zip("b.zip", "same.txt");

            Run("Unzip.All", ("Separate", "1"));

            Assert.True(File.Exists(Path.Combine(dir.Root, "a", "same.txt")));
            Assert.True(File.Exists(Path.Combine(dir.Root, "b", "same.txt")));
            Assert.False(File.Exists(Path.Combine(dir.Root, "same.txt")));
        }

        [Fact]
        public void UnzipFileExtractsTheNamedArchiveOnly()
        {
            Zip("wanted.zip", "wanted.txt");
            Zip("other.zip", "other.txt");

            Run("Unzip.File", ("File", "wanted.zip"));

            Assert.Equal("wanted.txt", File.ReadAllText(Path.Combine(dir.Root, "wanted.txt")));
            Assert.False(File.Exists(Path.Combine(dir.Root, "other.txt")));
        }

        [Fact]
        public void UnzipRefusesAnEntryThatPointsOutsideTheFolder()
        {
            var outside = Guid.NewGuid().ToString("N") + ".txt";
            Zip("evil.zip", "../" + outside);

            Assert.Throws<IOException>(() => Run("Unzip.All"));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir.Root), outside)));
        }

        static byte[] Section(int type, int payload, byte fill)
        {
            var size = 16 + payload;
            var section = Enumerable.Repeat(fill, size).ToArray();
            new byte[] { (byte)(type >> 24), (byte)(type >> 16), (byte)(type >> 8), (byte)type,
                (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size }.CopyTo(section, 8);
            return section;
        }

        [Fact]
        public void SplitFirmwareWritesBootAndMainSections()
        {
            var boot = Section(0x3, 300, 0xB0);
            var main = Section(0x1, 20, 0x3A);
            File.WriteAllBytes(Path.Combine(dir.Root, "01f_main_1.0.ldp"), main.Concat(boot).ToArray());

            Run("Split.Firmware", ("Boot", "boot.bin"), ("Main", "main.bin"));

            Assert.Equal(boot, File.ReadAllBytes(Path.Combine(dir.Root, "boot.bin")));
            Assert.Equal(main, File.ReadAllBytes(Path.Combine(dir.Root, "main.bin")));
        }

        [Fact]
        public void FunctionParsingRules()
        {
            var external = Parse("External", "setup.exe", ("Args", "/quiet"));
            Assert.Equal(ActionFunction.ExternalAction, external.Function);
            Assert.Equal("setup.exe", external.Parameters["ActionName"]);
            Assert.Equal("/quiet", external.Parameters["Args"]);

            var unknown = Parse("Internal", "Format.Everything", ("File", "x.zip"));
            Assert.Equal(ActionFunction.DummyAction, unknown.Function);
            unknown.Execute();
            Assert.Empty(Directory.GetFileSystemEntries(dir.Root));
        }

        string Tree(params string[] files)
        {
            var root = Path.Combine(dir.Root, "src");
            foreach (var file in files)
            {
                var path = Path.Combine(root, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, "new");
            }
            return root;
        }

        [Fact]
        public void CopySrcCopiesSubfoldersWithoutExcludedFilesAndKeepsExistingOnes()
        {
            var src = Tree("a.txt", "system.zip", "sub/c.txt");
            var dst = Path.Combine(dir.Root, "dst");
            Directory.CreateDirectory(dst);
            File.WriteAllText(Path.Combine(dst, "a.txt"), "old");

            CopyFunctions.CopySrc(src, dst, null, new List<string> { "system.zip" }, null);

            Assert.Equal("old", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dst, "sub", "c.txt")));
            Assert.False(File.Exists(Path.Combine(dst, "system.zip")));
        }

        [Fact]
        public void CopySrcWithIncludeCopiesOnlyNamedFiles()
        {
            var src = Tree("a.txt", "b.txt", "sub/a.txt", "sub/c.txt");
            var dst = Path.Combine(dir.Root, "dst");

            CopyFunctions.CopySrc(src, dst, null, null, new List<string> { "a.txt" });

            Assert.True(File.Exists(Path.Combine(dst, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dst, "sub", "a.txt")));
            Assert.False(File.Exists(Path.Combine(dst, "b.txt")));
            Assert.False(File.Exists(Path.Combine(dst, "sub", "c.txt")));
        }
    }
}
