/*
 * Scenario tests: each builds a small Minecraft or disk layout in a Fixture, runs the CLI path,
 * and checks the exact finding texts, levels, sections and counters. Tests that need hash rules
 * write rules.txt and delete it in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrivoLio;
using Xunit;

namespace BrivoLio.Tests
{
    public class ScanTests
    {
        static readonly string RulesFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.txt");

        /// <summary>
        /// A Fabric jar whose fabric.mod.json carries the given id, plus one class file.
        /// </summary>
        static byte[] FabricMod(string id, byte[] code) => Fixture.Zip(
            ("fabric.mod.json", "{\"id\": \"" + id + "\", \"name\": \"" + id + "\", \"authors\": [\"someone\"]}"),
            ("a/b/Hand.class", code));

        /// <summary>
        /// Three method references, which the scanner is expected to score as 5 points in the
        /// fastcombat case.
        /// </summary>
        static readonly byte[] Combat = Fixture.Class(("net/minecraft/class_636", "method_2918"),
            ("net/minecraft/class_1309", "method_6104"), ("net/minecraft/class_1297", "method_36456"));

        [Fact]
        public void JarsInMinecraftFolder()
        {
            using var mc = new Fixture();
            mc.Write("mods/Nur-Sultan Client.jar", Fixture.Zip(("readme.txt", "hi")));
            mc.Write("mods/meteor-addon.jar", Fixture.Zip(("meteordevelopment/meteorclient/Main.class", "x")));
            mc.Write("mods/bundle.jar", Fixture.Zip(("META-INF/jars/inner.jar", Fixture.Zip(("net/wurstclient/Wurst.class", "x")))));
            byte[] known = Fixture.Zip(("x/Known.class", "known"));
            mc.Write("mods/known.jar", known);
            mc.Write("mods/fastcombat.jar", FabricMod("fastcombat", Combat));
            // Same code as fastcombat but with id fabricloader; the test expects no finding for
            // it.
            mc.Write("mods/fabric-loader.jar", FabricMod("fabricloader", Combat));
            // 2048 zero bytes: named .jar but not a zip, and expected to be flagged as suspicious.
            mc.Write("mods/broken.jar", new byte[2048]);
            // 100 zero bytes give no finding at all, unlike the 2048-byte file.
            mc.Write("mods/tiny.jar", new byte[100]);
            // A class file cut off inside its constant pool; the scan must neither report it nor
            // record a skip.
            mc.Write("mods/cut.jar", Fixture.Zip(("a/Cut.class", new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 52, 0, 2, 7 })));
            // Lowercase hex SHA-256 of known.jar's bytes, in the "<hash> <name>" form LoadExternal
            // reads.
            string hash = BitConverter.ToString(SHA256.Create().ComputeHash(known)).Replace("-", "").ToLowerInvariant();
            File.WriteAllText(RulesFile, hash + " Known Loader\n");
            try
            {
                var (scanner, _) = mc.Cli();
                var found = Fixture.Texts(scanner, Level.Found, "Minecraft");
                Assert.Contains(found, t => t.StartsWith("Nur-Sultan Client.jar (") && t.EndsWith("): в имени nursultan"));
                Assert.Contains(found, t => t.StartsWith("meteor-addon.jar (") && t.EndsWith(": содержит код Meteor Client"));
                Assert.Contains(found, t => t.StartsWith("bundle.jar (") && t.EndsWith(": содержит код Wurst"));
                Assert.Contains(found, t => t.StartsWith("known.jar (") && t.EndsWith(": хеш совпал, это Known Loader"));
                Assert.Contains(found, t => t.StartsWith("fastcombat.jar (") &&
                    t.EndsWith(": похоже на чит (5 баллов): сам атакует, машет рукой и поворачивает игрока: автоматизация боя"));
                Assert.DoesNotContain(scanner.Findings, f => f.Text.StartsWith("fabric-loader.jar") || f.Text.StartsWith("tiny.jar") ||
                    f.Text.StartsWith("cut.jar"));
                var suspicious = Fixture.Texts(scanner, Level.Suspicious, "Minecraft");
                Assert.Equal(new[] { "broken.jar (" + Path.Combine(mc.Root, "mods", "broken.jar") + "): называется .jar, но не открывается как архив" }, suspicious);
                // Equals the nine .jar files written under mods.
                Assert.Equal(9, scanner.JarsScanned);
                Assert.Empty(scanner.Skipped);
            }
            finally { File.Delete(RulesFile); }
        }

        [Fact]
        public void CheatClientSettings()
        {
            using var mc = new Fixture();
            // Four modules; the expected text counts three cheat modules, lists KillAura and
            // Scaffold as enabled (Velocity's state is false), and names only KillAura's key, so
            // Zoom is not counted and bind -1 is not shown as a key.
            string config = mc.Write("config/client/modules.json",
                "{\"KillAura\": {\"bind\": 82, \"state\": true}, \"Velocity\": {\"bind\": -1, \"state\": false}, " +
                "\"Scaffold\": {\"bind\": -1, \"state\": true}, \"Zoom\": {\"bind\": 67, \"state\": true}}");
            // A second config and a copy under logs; the test expects only one finding, for the
            // config/client file.
            mc.Write("config/other/two.json",
                "{\"KillAura\": {\"bind\": 82, \"state\": true}, \"Reach\": {\"bind\": -1, \"state\": true}}");
            mc.Write("logs/modules.json", File.ReadAllText(config));

            var found = Fixture.Texts(mc.Cli().scanner, Level.Found, "Настройки читов");

            string text = Assert.Single(found);
            Assert.StartsWith(config + ": настройки чит-клиента, 3 читерских модулей, изменён ", text);
            Assert.EndsWith("; включены: KillAura, Scaffold; на кнопках: KillAura на клавише 82", text);
        }

        [Fact]
        public void MinecraftLogs()
        {
            using var mc = new Fixture();
            mc.Write("mods/sodium.jar", FabricMod("sodium", new byte[0]));
            // The mod list includes a nested "|--" entry; the expected results flag wurst and dd,
            // and mark only iris as loaded but missing, since sodium has a jar and no finding is
            // expected for fabricloader or sodium-api.
            mc.Write("logs/latest.log",
                "[12:00:00] [main/INFO]: Loading 5 mods:\n\t- fabricloader 0.15.0\n\t- sodium 0.5.3\n\t   |-- sodium-api 1.0\n" +
                "\t- iris 1.6.4\n\t- wurst 7.40\n\t- dd 1.0\n[12:00:01] [main/INFO]: Done\n" +
                "[12:00:02] [Render thread/INFO]: Connecting to mc.example.net, 25565\n");
            // The using block closes the gzip stream so its data is complete before the scan.
            using (var gz = new System.IO.Compression.GZipStream(File.Create(Path.Combine(mc.Root, "logs", "2026-12-01-1.log.gz")),
                       System.IO.Compression.CompressionMode.Compress))
            {
                byte[] line = Encoding.UTF8.GetBytes("[18:03:11] [Render thread/INFO]: [CHAT] [UseLogger] Steve used totem\n");
                gz.Write(line, 0, line.Length);
            }

            var (scanner, _) = mc.Cli();

            var found = Fixture.Texts(scanner, Level.Found, "Логи Minecraft");
            Assert.Contains("загружался мод wurst, лог latest.log", found);
            Assert.Contains("загружался мод dd, так называет себя DoomsDay, лог latest.log", found);
            Assert.Contains("в 2026-12-01-1.log.gz вывод модуля чит-клиента Use Logger", found);
            Assert.Equal(new[] { "мод iris был загружен (лог latest.log), а файла с таким id сейчас нет: могли удалить" },
                Fixture.Texts(scanner, Level.Suspicious, "Логи Minecraft"));
            Assert.Contains(Fixture.Texts(scanner, Level.Info, "Подключения"), t => t.StartsWith("заходил на mc.example.net, лог от "));
        }

        [Fact]
        public void DiskWalk()
        {
            using var disk = new Fixture();
            string loader = disk.Write("Downloads/DoomsDay-Loader.exe", "MZ");
            string hacker = disk.Write("tools/ProcessHacker.exe", "MZ");
            string folder = Path.Combine(disk.Root, "games", "wexside");
            Directory.CreateDirectory(folder);
            // 65 weak matches through "bot" in the name.
            for (int i = 0; i < 65; i++) disk.Write("junk/bot-" + i + ".zip", "zip");
            var binary = new byte[50_000];
            // An MZ header with cheat function names placed at offset 20000 of a 50000-byte file.
            binary[0] = (byte)'M'; binary[1] = (byte)'Z';
            Encoding.ASCII.GetBytes("KillAura TriggerBot ClickGui").CopyTo(binary, 20_000);
            string helper = disk.Write("tools/helper.dll", binary);

            var (scanner, _) = disk.Cli();

            Assert.Contains(loader + ": в имени doomsday", Fixture.Texts(scanner, Level.Found, "Файлы на дисках"));
            var suspicious = Fixture.Texts(scanner, Level.Suspicious, "Файлы на дисках");
            Assert.Contains(hacker + ": инжектор, кликер или чистильщик", suspicious);
            Assert.Contains(suspicious, t => t.StartsWith("папка " + folder + ": в имени wexside, менялась "));
            var weak = Fixture.Texts(scanner, Level.Info, "Слабые совпадения: файлы по списку");
            // 60 shown lines plus one summary line; 65 - 60 = 5 matches are left unlisted.
            Assert.Equal(61, weak.Count);
            Assert.Equal("и ещё 5 таких же совпадений не показано", weak.Last());
            Assert.Equal(new[] { "helper.dll (" + helper + "): похоже на лоадер или инжектор чита (5 баллов): названия читов и функций: killaura, triggerbot, clickgui" },
                Fixture.Texts(scanner, Level.Found, "Программы"));
            // 65 zip files plus the loader, ProcessHacker and helper.dll; the empty wexside folder
            // is not a file.
            Assert.Equal(68, scanner.FilesWalked);

            // With Weak = false, the same layout must yield no weak-match section.
            var (quiet, _) = Fixture.Cli(new ScanOptions { ExtraDirs = { disk.Root }, Weak = false });
            Assert.DoesNotContain(quiet.Findings, f => f.Section.StartsWith("Слабые совпадения"));
        }

        [Fact]
        public void ReportVerdict()
        {
            using var mc = new Fixture();
            // Points at a folder that doesn't exist, so nothing is found and the report says so.
            var (clean, cleanReport) = Fixture.Cli(new ScanOptions { ExtraDirs = { Path.Combine(mc.Root, "missing") } });
            Assert.Contains("Итог: Признаков читов не найдено", cleanReport);
            Assert.Contains("[инфо] Minecraft: стандартные папки Minecraft не найдены: игра может стоять в другом месте", cleanReport);

            mc.Write("mods/broken.jar", new byte[2048]);
            // One suspicious finding is enough for the middle verdict.
            Assert.Contains("Итог: Есть подозрительное, нужно смотреть вручную", mc.Cli().report);

            mc.Write("mods/wurst-7.40.jar", Fixture.Zip(("readme.txt", "hi")));
            string report = mc.Cli().report;
            Assert.Contains("Итог: Найдены признаки читов" + Environment.NewLine + "Найдено: 2, подозрительно: 1", report);
            // Found items must appear before suspicious ones in the report.
            Assert.True(report.IndexOf("[НАЙДЕНО] Minecraft: wurst-7.40.jar") < report.IndexOf("[ПОДОЗРИТЕЛЬНО] Minecraft: broken.jar"));

            // Cancel is set before Run, so the report lists the Minecraft-folder stage and the
            // ones after it as not performed.
            var stopped = new Scanner(new ScanOptions { ExtraDirs = { mc.Root }, Fixture = true }) { Cancel = true };
            stopped.Run();
            Assert.Contains("Не удалось проверить:" + Environment.NewLine +
                "  Проверка остановлена вручную, этап «Папки Minecraft» и следующие не выполнены", Report.Build(stopped, TimeSpan.Zero));
        }
    }
}
