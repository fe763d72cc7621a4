/*
 * Helpers for the xUnit tests: each Fixture owns a unique temp folder that tests fill with files,
 * and static builders produce zip and class-file bytes in memory. Cli runs the same sequence as
 * the program's --cli path (load rules.txt, scan, build the report), and Texts filters findings by
 * level and section. Test parallelisation is switched off for the assembly, because tests write
 * the same rules.txt beside the executable and share the static Rules lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using BrivoLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivoLio.Tests
{
    // временная папка Minecraft, которую каждый тест собирает сам
    sealed class Fixture : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps tests from seeing each other's files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "brivolio-" + Guid.NewGuid().ToString("N"));

        public Fixture() { Directory.CreateDirectory(Root); }

        public string Write(string relative, byte[] data)
        {
            string path = Path.Combine(Root, relative);
            // Creates any missing parent folders, so tests can write nested paths such as
            // "mods/x.jar" directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

        /// <summary>
        /// Each entry's data is either a byte[] or a string encoded as UTF-8; any other type throws
        /// InvalidCastException at the cast.
        /// </summary>
        public static byte[] Zip(params (string name, object data)[] entries)
        {
            using var memory = new MemoryStream();
            // The archive is disposed before ToArray so its central directory gets written;
            // reading the stream earlier would give a truncated zip.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                foreach (var (name, data) in entries)
                    using (Stream s = zip.CreateEntry(name).Open())
                    {
                        byte[] bytes = data as byte[] ?? Encoding.UTF8.GetBytes((string)data);
                        s.Write(bytes, 0, bytes.Length);
                    }
            return memory.ToArray();
        }

        // class-файл, чей пул констант ссылается на методы (владелец, имя)
        public static byte[] Class(params (string owner, string member)[] calls)
        {
            // The constant pool is 1-based, so Add returns the new Count as the entry's index.
            var pool = new List<byte[]>();
            int Add(params byte[] entry) { pool.Add(entry); return pool.Count; }
            // Tag 1 with a two-byte length whose high byte is always 0, so strings must be ASCII
            // and shorter than 256 bytes.
            int Utf(string s) => Add(new byte[] { 1, 0, (byte)s.Length }.Concat(Encoding.ASCII.GetBytes(s)).ToArray());
            byte[] Two(byte tag, int a, int b) => new[] { tag, (byte)(a >> 8), (byte)a, (byte)(b >> 8), (byte)b };
            // Each call adds six entries in this order: owner Utf, Class, "()V" Utf, member Utf,
            // NameAndType, Methodref; for one call these are indices 1 through 6, and the
            // Methodref points at 2 and 5.
            foreach (var (owner, member) in calls)
            {
                // The Class entry holds its name index in one byte after a zero, so indices stay
                // below 256.
                int cls = Add(7, 0, (byte)Utf(owner));
                int type = Utf("()V");
                int nameAndType = Add(Two(12, Utf(member), type));
                Add(Two(10, cls, nameAndType));
            }
            // constant_pool_count is one more than the number of entries, e.g. 13 for two calls;
            // the bytes stop right after the pool.
            int count = pool.Count + 1;
            return new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 52, (byte)(count >> 8), (byte)count }
                .Concat(pool.SelectMany(x => x)).ToArray();
        }

        // как ветка --cli в Program.Main
        public static (Scanner scanner, string report) Cli(ScanOptions options)
        {
            Rules.LoadExternal();
            // Passed on to Scanner through ScanOptions.
            options.Fixture = true;
            var scanner = new Scanner(options);
            scanner.Run();
            // A fixed one-second duration is passed to Report.Build.
            return (scanner, Report.Build(scanner, TimeSpan.FromSeconds(1)));
        }

        /// <summary>
        /// Scans only the fixture folder.
        /// </summary>
        public (Scanner scanner, string report) Cli() => Cli(new ScanOptions { ExtraDirs = { Root } });

        public static List<string> Texts(Scanner scanner, Level level, string section) =>
            scanner.Findings.Where(f => f.Level == level && f.Section == section).Select(f => f.Text).ToList();

        public void Dispose()
        {
            // IOException is swallowed, so a file still held open can't fail the test that was
            // running.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
