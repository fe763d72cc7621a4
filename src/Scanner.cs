/*
 * Runs an ordered list of checks on a Windows machine and collects signs of Minecraft cheat
 * clients as findings, each tagged with a level and a section and deduplicated. Run walks the list
 * that Steps builds and calls each check through Step, so an exception in one check goes to
 * Skipped and the next check still runs. The checks share instance state. installedIds is filled
 * while jars are read and is later read by the log check. scannedJars stops the disk walk from
 * reopening jars already read in game folders. binaries gathers executables during the disk walk
 * so they can be analysed in parallel afterwards. Jar and binary inspection add up points: 5 or
 * more gives Found and 3 or more gives Suspicious.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace BrivoLio;

/// <summary>
/// Stages run one after another, except for the parallel phase at the end of WalkDisks. That phase
/// shares findings, capped, scannedJars and installedIds, and each of these is guarded by its own
/// lock where it is written.
/// </summary>
internal sealed class Scanner
{
    // слабые совпадения выводим только небольшой горстью, остальные лишь считаем
    private const int WeakCap = 60;
    /// <summary>
    /// Directories passed in through the options. MinecraftDirs lists them ahead of the standard
    /// launcher folders, and in fixture mode they are the only game folders and the only disk
    /// roots.
    /// </summary>
    private readonly List<string> extraDirs;
    private readonly bool fixture;   // --fixture: обходит только extraDirs, игровые папки пользователя не трогаем

    /// <summary>
    /// opt is kept as well, because later stages read its switches (Weak, Memory, Dns, History,
    /// Usb, Disks) and the disk time budget DiskSeconds.
    /// </summary>
    public Scanner(ScanOptions options)
    {
        opt = options;
        extraDirs = options.ExtraDirs;
        fixture = options.Fixture;
    }

    private readonly List<Finding> findings = new();
    /// <summary>
    /// Keys are "section|text" built from the unmasked text. The same text in two sections is
    /// reported twice, but a repeat within one section is dropped.
    /// </summary>
    private readonly HashSet<string> seen = new();
    /// <summary>
    /// Paths are compared without regard to case. AnalyzeJar adds a path before it opens the jar,
    /// so a jar reached from both a game folder and the disk walk is opened only once.
    /// </summary>
    private readonly HashSet<string> scannedJars = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Mod ids read from the mod metadata of jars that were opened. CheckLogs reports a mod named
    /// in a log as possibly deleted when its id is missing from this set, so the set has to be
    /// filled before CheckLogs runs.
    /// </summary>
    private readonly HashSet<string> installedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts every weak match per section, including those past WeakCap that are not shown. Run
    /// uses the counts to add a "more not shown" line.
    /// </summary>
    private readonly Dictionary<string, int> capped = new();
    /// <summary>
    /// Executables that CheckFile collects during the disk walk. The same walk analyses them after
    /// directory traversal ends.
    /// </summary>
    private readonly List<string> binaries = new();

    /// <summary>
    /// The default callbacks do nothing, so Run works without subscribers. During the parallel
    /// phase of WalkDisks, Progress is called from worker threads.
    /// </summary>
    public Action<string, int> Progress = (_, _) => { };
    public Action<string> StageChanged = _ => { };
    /// <summary>
    /// Checked between stages in Run, on every directory step of the disk walk and before each
    /// parallel item. Otherwise a stage that is already running goes on to its end.
    /// </summary>
    public volatile bool Cancel;
    /// <summary>
    /// A concurrent bag, because the parallel jar and binary workers add entries to it at the same
    /// time.
    /// </summary>
    public readonly ConcurrentBag<string> Skipped = new();
    private readonly ScanOptions opt;

    /// <summary>
    /// Builds the stage list again from the current options, so it names exactly the stages Run
    /// will execute.
    /// </summary>
    public IEnumerable<string> StageNames => Steps().Select(x => x.Title);

    /// <summary>
    /// Returns a copy taken under the findings lock, which callers can enumerate while a scan is
    /// still adding results.
    /// </summary>
    public List<Finding> Findings { get { lock (findings) return findings.ToList(); } }

    /// <summary>
    /// JarsScanned is incremented with Interlocked because AnalyzeJar runs on parallel workers.
    /// FilesWalked is changed only by the single disk-walk thread.
    /// </summary>
    public int JarsScanned;
    public int FilesWalked;

    /// <summary>
    /// CheckHistory uses this to decide whether it can read BAM and Prefetch.
    /// </summary>
    public static bool IsAdmin() =>
        new System.Security.Principal.WindowsPrincipal(
            System.Security.Principal.WindowsIdentity.GetCurrent())
          .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

    public static string Mask(string text) =>
        string.IsNullOrEmpty(text) || string.IsNullOrEmpty(Home) ? text :
        Regex.Replace(text, Regex.Escape(Home), "%USERPROFILE%", RegexOptions.IgnoreCase);

    /// <summary>
    /// A single lock on findings covers both the dedup set and the list. Masking is applied only to
    /// the stored text, so the dedup key keeps the full path.
    /// </summary>
    private void Add(Level level, string section, string text)
    {
        lock (findings)
            if (seen.Add(section + "|" + text))
                findings.Add(new Finding { Level = level, Section = section, Text = Mask(text) });
    }

    /// <summary>
    /// Shows only the first WeakCap matches per section. With 75 calls to one section, calls 0 to
    /// 59 are added, the count ends at 75, and Run later adds "15 more" for that section.
    /// </summary>
    private void AddWeak(string section, string text)
    {
        if (!opt.Weak) return;
        int n;
        lock (capped)
        {
            // When the section is new, TryGetValue leaves n at 0, so the first call is shown.
            capped.TryGetValue(section, out n);
            capped[section] = n + 1;
        }
        // The decision is made after the lock is released, using the count this call read before
        // it incremented it, so each number from 0 to WeakCap-1 is handed to exactly one caller.
        if (n < WeakCap) Add(Level.Info, section, text);
    }

    /* ---------------- этапы ---------------- */

    private void Step(string title, int percent, Action check)
    {
        // Listeners hear the stage title and its start percentage before the check begins.
        StageChanged(title);
        Progress(title, percent);
        // Only the exception type name is kept, so a failed stage leaves a short note in Skipped
        // and Run carries on with the next stage.
        try { check(); }
        catch (Exception e) { Skipped.Add(title + ": " + e.GetType().Name); }
    }

    /// <summary>
    /// Percent is the progress value reported when a stage starts. A stage whose switch is false is
    /// left out of the list entirely, so StageNames and Run always see the same set.
    /// </summary>
    private List<StepInfo> Steps()
    {
        var list = new List<StepInfo>();
        Action<string, int, Action, bool> add = (title, percent, check, on) =>
        {
            if (on) list.Add(new StepInfo { Title = title, Percent = percent, Check = check });
        };
        // live is false in fixture mode. That drops every stage that reads running processes, the
        // network, the registry, the event logs or system folders.
        bool live = !fixture;
        add("Запущенные программы", 3, CheckProcesses, live);
        add("Запущенная Java", 8, CheckJava, live);
        add("Инжекты в Minecraft", 12, CheckInjectionTraces, live);
        add("Память Minecraft", 16, CheckJavaMemory, live && opt.Memory);
        add("Подключения", 22, CheckConnections, live);
        add("Сайты читов", 24, CheckDnsCache, live && opt.Dns);
        add("Службы Windows", 26, CheckServices, live);
        // These three file-based stages run in every mode. CheckMinecraft has to come before
        // CheckLogs, which reads installedIds, and before WalkDisks, which skips the jars in
        // scannedJars.
        add("Папки Minecraft", 30, CheckMinecraft, true);
        add("Настройки читов", 45, CheckCheatConfigs, true);
        add("Логи Minecraft", 50, CheckLogs, true);
        add("Файлы на дисках", 55, WalkDisks, opt.Disks);
        add("История запусков", 85, CheckHistory, live && opt.History);
        add("Открывавшиеся папки", 88, CheckShellBags, live && opt.History);
        add("Флешки", 91, CheckUsb, live && opt.Usb);
        add("Корзина", 94, CheckRecycleBin, live && opt.History);
        add("Журналы Windows", 97, CheckEventLog, live && opt.History);
        return list;
    }

    /// <summary>
    /// Runs the stages in order and stops at the first stage boundary after Cancel is set. It
    /// records which stage was reached, and still adds the weak-match summaries and the final
    /// progress.
    /// </summary>
    public void Run()
    {
        foreach (StepInfo step in Steps())
        {
            if (Cancel)
            {
                Skipped.Add($"Проверка остановлена вручную, этап «{step.Title}» и следующие не выполнены");
                break;
            }
            Step(step.Title, step.Percent, step.Check);
        }

        // For each weak section that went over the cap, adds a single Info line with the hidden
        // count. For example 75 matches give "15 more".
        lock (capped)
            foreach (KeyValuePair<string, int> kv in capped)
                if (kv.Value > WeakCap)
                    Add(Level.Info, kv.Key, $"и ещё {kv.Value - WeakCap} таких же совпадений не показано");
        // Reported as 100 even after a cancel, so a progress display always ends.
        Progress("Готово", 100);
    }

    /// <summary>
    /// Home is used by Mask and for the Downloads, the home-based game folders and the unsigned-exe
    /// checks. AppData and Windows give the launcher roots, the system folders and the hosts path.
    /// </summary>
    private static readonly string Home =
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    private static readonly string AppData =
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Windows =
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    // сайты читов: их имена попадают в кэш DNS даже у тех, кто приложение не запускал
    private static readonly string[] CheatSites =
    {
        "doomsdayclient.com", "exloader.net", "exloader.app", "liquidbounce.net",
        "meteorclient.com", "wurstclient.net", "vape.gg", "rusherhack.org", "thunderhack",
    };

    // имена, какие чаще всего дают запутанным классам и файлам
    private static readonly Regex RandomClass =
        new(@"^([A-Za-z]{1,4}\d{1,6}|[A-Za-z]{1,3})$", RegexOptions.Compiled);
    /// <summary>
    /// RandomFile needs 10 or more lowercase letters and digits, with at least one of each. For
    /// example "ab12cd34ef" matches and "mixinconfig" does not. RandomClass matches 1 to 4 letters
    /// followed by 1 to 6 digits, or 1 to 3 letters alone. "a", "Ab" and "ab12" match, "Main" does
    /// not.
    /// </summary>
    private static readonly Regex RandomFile =
        new(@"^(?=.*\d)(?=.*[a-z])[a-z0-9]{10,}$", RegexOptions.Compiled);

    /// <summary>
    /// Group 1 is the module name, group 2 the key number and group 3 the state. For example
    /// "Flight": { "bind": 70, "state": true yields Flight, 70 and true. The keys must appear in
    /// that order inside the block.
    /// </summary>
    private static readonly Regex ModuleBlock =
        new("\"([A-Za-z_][A-Za-z0-9_ ]*)\"\\s*:\\s*\\{\\s*\"bind\"\\s*:\\s*(-?\\d+)\\s*,\\s*\"state\"\\s*:\\s*(true|false)", RegexOptions.Compiled);
    /// <summary>
    /// Compared without regard to case, so "KillAura" in a config counts as "killaura".
    /// </summary>
    private static readonly HashSet<string> CheatModules =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "aimassist", "aimbot", "killaura", "triggerbot", "autototem", "autoswap", "noslow",
            "noslowdown", "wallhack", "xray", "flight", "fly", "noclip", "blockesp", "entityesp",
            "playeresp", "esp", "cheststealer", "autocrystal", "crystalaura", "velocity",
            "scaffold", "timer", "freecamera", "freecam", "hitboxes", "reach",
        };

    /// <summary>
    /// All of these word lists are lowercase because AnalyzeBinary lowercases the extracted text
    /// before Hits runs. AnalyzeBinary compares the counts of distinct words per list against
    /// thresholds.
    /// </summary>
    private static readonly string[] InjectApis =
    {
        "writeprocessmemory", "createremotethread", "virtualallocex", "ntcreatethreadex",
        "queueuserapc", "ntmapviewofsection", "setthreadcontext", "manualmap", "reflectiveloader",
    };

    /// <summary>
    /// When an injection pattern is found, the matches from this list are quoted in the reason as
    /// the targets.
    /// </summary>
    private static readonly string[] JavaTargets =
    { "javaw.exe", "javaw", "jvm.dll", ".minecraft", "net/minecraft", "lunarclient", "badlion", "lwjgl" };

    private static readonly string[] JvmInternals =
    {
        "jni_getcreatedjavavms", "jvmti", "attachcurrentthread", "getloadedclasses",
        "retransformclasses", "defineclass", "jnu_", "instrumentation",
    };

    /// <summary>
    /// Names of sections left by executable packers. One match adds a single point, and only to a
    /// binary that already has points.
    /// </summary>
    private static readonly string[] Packers =
    { ".vmp0", ".vmp1", ".themida", ".winlice", ".enigma1", "upx0", ".obsidium" };

    private static readonly string[] Loaders = { "hwid", "keyauth", "license key", "licensekey", "auth.gg", "subscription" };

    private static readonly string[] CheatWords =
        { "killaura", "triggerbot", "aimassist", "autoclicker", "clickgui", "nursultan", "doomsday", "exloader", "debuda", "wexside", "liquidbounce", "cheststealer" };

    /// <summary>
    /// Matched against the certificate CN. A match clears a name hit or skips binary analysis only
    /// when Native.Trusted also accepts the file.
    /// </summary>
    private static readonly Regex TrustedSigner =
        new(@"(Microsoft|Google|NVIDIA|Intel |Intel\(|Advanced Micro|Mojang|Valve|Discord|Oracle|Adobe|Rockstar Games|Mozilla|Apple|Logitech|Razer|Realtek|Overwolf|Epic Games|Riot Games|Electronic Arts|Ubisoft|JetBrains|GitHub|Python Software|Eclipse|Dropbox|Telegram|Spotify|Zoom|Yandex|OBS Project|AnyDesk|TeamViewer)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// A signer that matches this gives Found in AnalyzeBinary whatever the rest of the binary's
    /// score.
    /// </summary>
    private static readonly Regex CheatSigner =
        new("Orlovsky", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The length and hash of this program's own executable. AnalyzeBinary uses them to skip its
    /// own file when the disk walk comes across it.
    /// </summary>
    private static readonly long SelfLength;
    private static readonly string? SelfHash;

    /// <summary>
    /// If reading the own module fails, SelfHash stays null and the self-skip in AnalyzeBinary is
    /// turned off.
    /// </summary>
    static Scanner()
    {
        try
        {
            string self = Process.GetCurrentProcess().MainModule!.FileName!;
            SelfLength = new FileInfo(self).Length;
            using SHA256 hasher = SHA256.Create();
            // The hex here keeps BitConverter's dashes and uppercase letters. AnalyzeBinary builds
            // its hash of a candidate in the same format, so the two strings compare directly.
            SelfHash = BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(self)));
        }
        catch (Exception) { }
    }

    private static bool BinaryWorthReading(string file)
    {
        string p = file.ToLowerInvariant();
        if (!p.Contains(@"\users\") && !p.Contains(@"\minecraft") && !p.Contains(@"\.minecraft") &&
            !p.Contains(@"\.tlauncher"))
            return false;
        return !p.Contains(@"\steamapps\") && !p.Contains(@"\appdata\local\microsoft") &&
               !p.Contains(@"\appdata\local\google") && !p.Contains(@"\windowsapps\") &&
               !p.Contains(@"\node_modules\") && !p.Contains(@"\.nuget\") &&
               !p.Contains(@"\jdk") && !p.Contains(@"\jre") && !p.Contains(@"\runtime\");
    }

    /* ---------------- процессы ---------------- */

    private static bool IsSigned(string path)
    {
        // True only when the file carries an embedded certificate with a non-empty subject and
        // Native.Trusted also returns true. An unsigned file makes CreateFromSignedFile throw, so
        // it comes out false.
        try
        {
            X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
            var c2 = new X509Certificate2(cert);
            return c2.Subject.Length > 0 && Native.Trusted(path);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Goes through every running process. Processes whose name, title or module cannot be read
    /// keep empty strings or a null path, so they still get the name checks but not the Temp and
    /// Downloads check.
    /// </summary>
    private void CheckProcesses()
    {
        string temp = Path.GetTempPath();
        string downloads = Path.Combine(Home, "Downloads");
        foreach (Process p in Process.GetProcesses())
        {
            string name = "";
            string title = "";
            string? file = null;
            try
            {
                name = p.ProcessName;
                title = p.MainWindowTitle;
            }
            catch (Exception) { }
            try { file = p.MainModule.FileName; }
            catch (Exception) { }

            // ProcessName has no extension, so ".exe" is added to match rules written against file
            // names.
            string exe = name + ".exe";
            // A rule hit on the exe name or the window title gives Found. Without one, a match
            // against Rules.Tools gives Suspicious instead, so a process never gets both.
            string? hit = Rules.StrongHit(exe) ?? Rules.StrongHit(title ?? "");
            if (hit != null)
                Add(Level.Found, "Запущено сейчас",
                    exe + (string.IsNullOrEmpty(title) ? "" : ", окно есть") + $": совпадение {hit}");
            else if (Rules.Tools.IsMatch(exe))
                Add(Level.Suspicious, "Запущено сейчас", $"{exe}: инструмент для работы с процессами, кликер или чистильщик");

            // Only unsigned programs that run directly from under Temp or Downloads are flagged.
            // The prefix compare ignores case.
            if (file != null &&
                (file.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
                 file.StartsWith(downloads, StringComparison.OrdinalIgnoreCase)) &&
                !IsSigned(file))
                Add(Level.Suspicious, "Запущено сейчас", $"неподписанная программа из Temp или Загрузок: {file}");
        }
    }

    /// <summary>
    /// Java processes by name, java or javaw. The memory and connection stages use these ids.
    /// </summary>
    private static List<int> JavaPids()
    {
        var pids = new List<int>();
        foreach (Process p in Process.GetProcesses())
            if (p.ProcessName.Equals("javaw", StringComparison.OrdinalIgnoreCase) ||
                p.ProcessName.Equals("java", StringComparison.OrdinalIgnoreCase))
                pids.Add(p.Id);
        return pids;
    }

    /* ---------------- работающие клиенты ---------------- */

    private void CheckJava()
    {
        // Picks out agent, boot classpath and verifier flags from a command line. A path value
        // stops at whitespace or a quote.
        var agentFlag = new Regex(
            @"(-javaagent:[^\s""]+|-agentpath:[^\s""]+|-agentlib:[^\s""]+|-Xbootclasspath[^\s""]*|-noverify|-XX:-BytecodeVerification\w*)",
            RegexOptions.IgnoreCase);
        // Agent flags that match these known tools are reported only as Info. Every other agent
        // flag is Found if a rule hits and Suspicious if not.
        var knownFlag = new Regex("(authlib-?injector|jmxremote|theseus|modrinth|idea_rt|intellij)", RegexOptions.IgnoreCase);
        var pids = new List<int>();

        // WMI is used because it returns the command line. The pid is kept even when the command
        // line cannot be read, so the module check below still covers that process.
        using (var searcher = new System.Management.ManagementObjectSearcher(
                   "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name LIKE 'java%'"))
            foreach (System.Management.ManagementBaseObject proc in searcher.Get())
            {
                pids.Add(Convert.ToInt32(proc["ProcessId"]));
                if (!(proc["CommandLine"] is string line)) continue;

                // Either launch argument alone is taken as proof of one specific loader and
                // reported as Found.
                if (line.IndexOf("--doomsdayargs=", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    line.IndexOf("--configstorage=", StringComparison.OrdinalIgnoreCase) >= 0)
                    Add(Level.Found, "Запущенная Java", "Java запущена с --doomsdayargs: это загрузчик DoomsDay");

                foreach (Match m in agentFlag.Matches(line))
                    if (knownFlag.IsMatch(m.Value))
                        Add(Level.Info, "Запущенная Java", $"флаг запуска {m.Value}");
                    else
                        Add(Rules.StrongHit(m.Value) != null ? Level.Found : Level.Suspicious,
                            "Запущенная Java", $"флаг, которого нет в обычном Minecraft: {m.Value}");
            }

        // Lists the native modules loaded into each Java process. A process that cannot be opened
        // adds a Skipped note and the loop goes on.
        foreach (int pid in pids)
        {
            try
            {
                Process java = Process.GetProcessById(pid);
                // Two directory levels above the Java executable, for example
                // "C:\jdk\bin\javaw.exe" gives "C:\jdk". Modules under that folder or under
                // Windows are skipped as part of the runtime or the system.
                string javaHome = Path.GetDirectoryName(Path.GetDirectoryName(java.MainModule.FileName));
                foreach (ProcessModule module in java.Modules)
                {
                    string file = module.FileName;
                    if (file.StartsWith(Windows, StringComparison.OrdinalIgnoreCase) ||
                        file.StartsWith(javaHome, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Order of checks: a rule hit on the file name is Found. Common game native
                    // libraries are ignored. The socket library is Info. A signed module is Info.
                    // Whatever is left is an unsigned foreign module and is Suspicious.
                    string? hit = Rules.StrongHit(Path.GetFileName(file));
                    if (hit != null)
                        Add(Level.Found, "Инжекты в Minecraft", $"в Java загружена библиотека {file}: совпадение {hit}");
                    else if (!Regex.IsMatch(file,
                                 @"(lwjgl|\\natives\\|\\jna|jemalloc|glfw|openal|sqlite|netty|conpty|opus4j|rnnoise4j|speex4j|lame4j)",
                                 RegexOptions.IgnoreCase))
                    {
                        if (Regex.IsMatch(file, "junixsocket", RegexOptions.IgnoreCase))
                            Add(Level.Info, "Запущенная Java",
                                $"загружен {Path.GetFileName(file)}: библиотека локальных сокетов, сама по себе не чит");
                        else if (IsSigned(file))
                            Add(Level.Info, "Запущенная Java", $"подписанная библиотека в Java (оверлей или драйвер): {file}");
                        else
                            Add(Level.Suspicious, "Инжекты в Minecraft", $"в Java загружена посторонняя неподписанная библиотека: {file}");
                    }
                }
            }
            catch (Exception)
            {
                // Several pids can each add this note, because Skipped does not deduplicate.
                Skipped.Add($"Библиотеки Java: нет доступа к процессу {pid}");
            }
        }

        // Without a Java process the live checks prove nothing, so an Info line asks for a rerun
        // with the game open.
        if (pids.Count == 0)
            Add(Level.Info, "Запущенная Java",
                "Minecraft сейчас не запущен: живой процесс и инжекты проверить нельзя, попроси запустить игру и повтори");
    }

    /// <summary>
    /// Looks only at files directly in Temp, not in subfolders. Attach marker files and recently
    /// changed unsigned .dll or .jar files are flagged.
    /// </summary>
    private void CheckInjectionTraces()
    {
        string temp = Path.GetTempPath();
        foreach (string file in SafeFiles(temp))
        {
            string name = Path.GetFileName(file);
            DateTime changed = File.GetLastWriteTimeUtc(file);
            // Files named ".attach_pid…" are marker files of a dynamic attach to a running JVM, so
            // each one is reported as Suspicious.
            if (name.StartsWith(".attach_pid", StringComparison.OrdinalIgnoreCase))
                Add(Level.Suspicious, "Инжекты в Minecraft", $"след подключения к работающей Java: {file}");

            string ext = Path.GetExtension(file).ToLowerInvariant();
            // A .dll or .jar counts when it was written less than 3 days ago, is not one of the
            // listed common libraries and is unsigned. A 5-day-old unsigned dll is not reported.
            if ((ext == ".dll" || ext == ".jar") &&
                DateTime.UtcNow - changed < TimeSpan.FromDays(3) &&
                !Regex.IsMatch(name, "(lwjgl|jna|junixsocket|sqlite|netty|jemalloc|opus4j|rnnoise4j|speex4j|lame4j)", RegexOptions.IgnoreCase) &&
                !IsSigned(file))
                Add(Level.Suspicious, "Инжекты в Minecraft", $"свежий неподписанный {ext} в Temp: {name}, {Stamp(changed)}");
        }

        // The attach markers are also looked for in the top level of each game folder, without
        // going into subfolders.
        foreach (string dir in MinecraftDirs())
            foreach (string file in SafeFiles(dir))
                if (Path.GetFileName(file).StartsWith(".attach_pid", StringComparison.OrdinalIgnoreCase))
                    Add(Level.Suspicious, "Инжекты в Minecraft", $"след подключения к работающей Java: {file}");
    }

    /// <summary>
    /// Reads the private committed memory of each Java process in 1 MiB chunks and searches it for
    /// fixed byte strings. Per process it stops after 6 GiB read or 90 seconds. It then reports
    /// package names, the loader class names, known strings and function names it found.
    /// </summary>
    private void CheckJavaMemory()
    {
        // Well-known Win32 values: process query and VM-read access rights, committed memory
        // state, private memory type, and the guard and no-access page flags.
        const uint QueryAndRead = 0x0400 | 0x0010;
        const uint MemCommit = 0x1000;
        const uint MemPrivate = 0x20000;
        const uint PageGuard = 0x100;
        const uint PageNoAccess = 0x01;

        string[] packages = { "net/wurstclient", "meteordevelopment/meteorclient",
            "net/ccbluex/liquidbounce", "org/rusherhack", "dev/thunderhack",
            "thunder/hack", "me/zeroeightsix/kami", "com/lambda/client", "verifyLicenseKey",
            "bypassGate", "ru/hogoshi/Animation" };
        string[] strings = { "doomsdayclient", "DoomsdayClient", "DoomsDayClient", "DoomsDay Client",
            "Doomsday Client", "exloader", "doomsdayargs" };
        // The loader finding needs all four class names in one process. Three of them give
        // nothing.
        string[] fileClasses = { "net/java/l", "net/java/g", "net/java/k", "net/java/y" };
        var fileBytes = fileClasses.Select(s => Encoding.ASCII.GetBytes(s)).ToArray();
        var stringBytes = strings.Select(s => Encoding.ASCII.GetBytes(s)).ToArray();
        string[] words = { "KillAura", "TriggerBot", "AimAssist", "AutoCrystal", "CrystalAura",
            "WallHack", "NoSlowDown", "ChestStealer", "AutoTotem", "ClickGui", "SilentAim",
            "BlockESP", "EntityESP", "PlayerESP" };
        var needles = packages.Select(s => Encoding.ASCII.GetBytes(s)).ToArray();
        var wordBytes = words.Select(s => Encoding.ASCII.GetBytes(s)).ToArray();

        foreach (int pid in JavaPids())
        {
            // Fails without enough rights. That process is skipped with a note and the next pid is
            // tried.
            IntPtr process = Native.OpenProcess(QueryAndRead, false, pid);
            if (process == IntPtr.Zero)
            {
                Skipped.Add("Память Java: нет доступа, нужны права администратора");
                continue;
            }

            try
            {
                var packagesFound = new HashSet<string>();
                var wordsFound = new HashSet<string>();
                var stringsFound = new HashSet<string>();
                var loaderClasses = new HashSet<string>();
                long scanned = 0;
                // Per-process budgets: at most 6 GiB read or 90 seconds of elapsed time, whichever
                // comes first. Both are checked only between regions.
                const long limit = 6L * 1024 * 1024 * 1024;
                var clock = Stopwatch.StartNew();
                byte[] buffer = new byte[1024 * 1024];
                long address = 0;
                int infoSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Native.MemInfo));
                // VirtualQueryEx returns zero once the address is past the last region, which ends
                // the walk.
                while (scanned < limit && clock.Elapsed.TotalSeconds < 90 &&
                       Native.VirtualQueryEx(process, new IntPtr(address), out Native.MemInfo info,
                           new IntPtr(infoSize)) != IntPtr.Zero)
                {
                    long size = info.RegionSize.ToInt64();
                    // A region is read only if it is committed, has no guard or no-access bit, has
                    // a non-zero protection value and is private. Mapped images and shared
                    // sections are left out.
                    bool readable = info.State == MemCommit &&
                                    (info.Protect & PageGuard) == 0 &&
                                    (info.Protect & PageNoAccess) == 0 &&
                                    info.Protect != 0;

                    if (readable && info.Type == MemPrivate)
                    {
                        // Each step moves forward 64 bytes less than a chunk, so consecutive
                        // chunks overlap. A needle of up to 64 bytes that crosses a chunk boundary
                        // is then seen whole in one of the two chunks.
                        for (long offset = 0; offset < size; offset += buffer.Length - 64)
                        {
                            if (!Native.ReadProcessMemory(process, new IntPtr(info.BaseAddress.ToInt64() + offset),
                                    buffer, new IntPtr(Math.Min(buffer.Length, size - offset)), out IntPtr got))
                                break;
                            int n = got.ToInt32();
                            scanned += n;

                            // A needle that has already been found is not searched again in later
                            // chunks.
                            for (int i = 0; i < needles.Length; i++)
                                if (!packagesFound.Contains(packages[i]) && Contains(buffer, n, needles[i]))
                                    packagesFound.Add(packages[i]);

                            for (int i = 0; i < fileBytes.Length; i++)
                                if (!loaderClasses.Contains(fileClasses[i]) && Contains(buffer, n, fileBytes[i]))
                                    loaderClasses.Add(fileClasses[i]);

                            for (int i = 0; i < stringBytes.Length; i++)
                                if (!stringsFound.Contains(strings[i]) && Contains(buffer, n, stringBytes[i]))
                                    stringsFound.Add(strings[i]);

                            for (int i = 0; i < wordBytes.Length; i++)
                                if (!wordsFound.Contains(words[i]) && Contains(buffer, n, wordBytes[i]))
                                    wordsFound.Add(words[i]);
                        }
                    }

                    // Moves to the next region. A region size of zero or less ends the walk,
                    // because the address would not move forward and the loop would never end.
                    address = info.BaseAddress.ToInt64() + size;
                    if (size <= 0) break;
                }

                foreach (string n in packagesFound)
                    Add(Level.Found, "Инжекты в Minecraft", $"в памяти Java признак чита: {n}");
                if (loaderClasses.Count == fileClasses.Length)
                    Add(Level.Found, "Инжекты в Minecraft",
                        "в памяти Java классы загрузчика DoomsDay (net/java/l, g, k, y)");
                foreach (string text in stringsFound)
                    Add(Level.Suspicious, "Инжекты в Minecraft", "в памяти Java встречается " + text);

                // Three or more distinct function names give Found. One or two give only Info,
                // because chat text in memory could contain them.
                if (wordsFound.Count >= 3)
                    Add(Level.Found, "Инжекты в Minecraft",
                        "в памяти Java названия читерских функций: " + string.Join(", ", wordsFound.OrderBy(x => x)));
                else if (wordsFound.Count > 0)
                    Add(Level.Info, "Инжекты в Minecraft",
                        "в памяти Java встречается " + string.Join(", ", wordsFound) +
                        ": мало для вывода, могло прийти из чата");

                Add(Level.Info, "Инжекты в Minecraft",
                    $"память Java просмотрена: {scanned / 1048576} МБ за {(int)clock.Elapsed.TotalSeconds} с");
            }
            finally
            {
                // The handle is closed even if a read throws.
                Native.CloseHandle(process);
            }
        }
    }

    /// <summary>
    /// Searches only the first len bytes. Example: len 10 and a 3-byte needle give limit 7, so the
    /// first IndexOf covers start positions 0 to 7 and a match at 7 compares bytes 8 and 9.
    /// </summary>
    private static bool Contains(byte[] hay, int len, byte[] needle)
    {
        byte first = needle[0];
        int limit = len - needle.Length;
        // When len is shorter than the needle, limit is negative. The count then clamps to 0,
        // IndexOf returns -1 and the method returns false.
        int at = Array.IndexOf(hay, first, 0, Math.Max(0, limit + 1));
        while (at >= 0)
        {
            int i = 1;
            while (i < needle.Length && hay[at + i] == needle[i]) i++;
            if (i == needle.Length) return true;
            // Searches the remaining start positions at+1 to limit, which is limit-at positions.
            // Past limit it stops.
            at = at + 1 <= limit ? Array.IndexOf(hay, first, at + 1, limit - at) : -1;
        }
        return false;
    }

    /* ---------------- соединения и hosts ---------------- */

    private void CheckConnections()
    {
        // 25565 открывает не только Minecraft, поэтому считаем только запущенную Java
        var javaPids = new HashSet<int>(JavaPids());
        // Runs netstat and reads all its output before waiting for exit, so the child cannot block
        // on a full output pipe.
        var start = new ProcessStartInfo("netstat", "-ano")
        { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var proc = Process.Start(start)!;
        string netstat = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(15000);
        var minecraft = new List<string>();
        foreach (string line in netstat.Split('\n'))
        {
            // Splits a line into fields on spaces: protocol, local address, remote address, state
            // and pid. Only TCP rows owned by a Java pid go on.
            string[] f = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 5 || f[0] != "TCP") continue;
            if (!int.TryParse(f[4], out int pid) || !javaPids.Contains(pid)) continue;
            // Accepts the established and listening states in English output and in
            // Russian-localized output.
            if (f.Length < 4 || f[3] != "ESTABLISHED" && !f[3].Contains("LISTEN") &&
                !f[3].Contains("ПРОСЛУШ") && f[3] != "УСТАНОВЛЕНО") continue;

            string remote = f[2];
            // A connection to either of two hard-coded endpoints is Found, on top of any other
            // classification of the same row.
            if (remote.StartsWith("165.22.196.0:") || remote.StartsWith("[2a03:b0c0:2:d0::142c:e001]:"))
                Add(Level.Found, "Подключения", $"Java подключена к серверу DoomsDay {remote}");
            // Order of checks: a listening socket is Suspicious, a private LAN address (192.168,
            // 10, 172.16 to 31) is Suspicious, and any other non-loopback remote on port 25565 is
            // collected for an Info line.
            if (f[3].Contains("LISTEN") || f[3].Contains("ПРОСЛУШ"))
                Add(Level.Suspicious, "Подключения", $"Java слушает порт {f[1]}: обычному клиенту это не нужно");
            else if (Regex.IsMatch(remote, @"^(192\.168\.|10\.|172\.(1[6-9]|2\d|3[01])\.)"))
                Add(Level.Suspicious, "Подключения",
                    $"Java подключена к устройству в локальной сети {remote}: возможен прокси на втором компьютере");
            else if (!remote.StartsWith("127.") && !remote.StartsWith("[::1]") && remote.EndsWith(":25565"))
                minecraft.Add(remote);
        }

        // Each distinct server endpoint is listed once, even with several sockets open to it.
        foreach (string ep in minecraft.Distinct())
            Add(Level.Info, "Подключения", $"Minecraft сейчас подключён к {ep}");

        // подмена адреса сервера в hosts
        string hostsPath = Path.Combine(Windows, @"System32\drivers\etc\hosts");
        // Any hosts line that is not a comment and mentions one of the listed names is Found,
        // whatever address it maps to.
        if (File.Exists(hostsPath))
            foreach (string line in File.ReadAllLines(hostsPath))
            {
                if (line.TrimStart().StartsWith("#")) continue;
                if (Regex.IsMatch(line, @"(pridefen|minecraft|mojang|tcpshield)", RegexOptions.IgnoreCase))
                    Add(Level.Found, "Подключения", $"в файле hosts подменён адрес: {line.Trim()}");
            }
    }

    /// <summary>
    /// Lowercases the DNS cache dump and looks for substrings, so a subdomain of a listed site
    /// matches too. After a reboot or a cache flush nothing matches.
    /// </summary>
    private void CheckDnsCache()
    {
        var start = new ProcessStartInfo("ipconfig", "/displaydns")
        { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
        using var proc = Process.Start(start)!;
        string cache = proc.StandardOutput.ReadToEnd().ToLowerInvariant();
        proc.WaitForExit(15000);
        foreach (string site in CheatSites)
            if (cache.Contains(site))
                Add(Level.Suspicious, "Сайты читов",
                    $"компьютер недавно обращался к {site}: сайт чит-клиента, с момента последней перезагрузки или очистки кэша");
    }

    /* ---------------- службы ---------------- */

    private void CheckServices()
    {
        // Each row is a service name and a description used in the report.
        string[,] must =
        {
            { "SysMain", "Prefetch и SuperFetch" },
            { "PcaSvc", "журнал совместимости программ" },
            { "DPS", "служба диагностики" },
            { "EventLog", "журнал событий" },
            { "bam", "история запусков BAM" },
        };
        for (int i = 0; i < must.GetLength(0); i++)
        {
            string name = must[i, 0];
            string what = must[i, 1];
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
            {
                if (key == null) continue;
                // A Start value of 4 is reported as disabled. A missing service key skips the
                // whole row, including the running check below.
                if (key.GetValue("Start") is int startType && startType == 4)
                    Add(Level.Suspicious, "Службы Windows", $"{name} ({what}) отключена");
            }
            // bam gets only the registry check and no ServiceController status.
            if (name == "bam") continue;

            using var service = new System.ServiceProcess.ServiceController(name);
            // A stopped EventLog is Found and the other services are Suspicious, because stopping
            // EventLog also stops new history being recorded.
            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                Add(name == "EventLog" ? Level.Found : Level.Suspicious,
                    "Службы Windows", $"{name} ({what}) сейчас не работает");
        }

        using var prefetch = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
        // EnablePrefetcher set to 0 is reported. A missing key or value gives nothing.
        if (prefetch?.GetValue("EnablePrefetcher") is int v && v == 0)
            Add(Level.Suspicious, "Службы Windows", "Prefetch выключен в реестре");
    }

    /* ---------------- папки Minecraft ---------------- */

    private IEnumerable<string> MinecraftDirs()
    {
        // extraDirs comes first and is the only source in fixture mode. Otherwise the known
        // launcher folders under roaming AppData and under the home folder are added.
        var dirs = new List<string>(extraDirs);
        if (!fixture)
        {
            foreach (string d in new[]
            {
                ".minecraft", ".tlauncher", ".feather", @"PrismLauncher\instances",
                @"PolyMC\instances", @"MultiMC\instances", @"ModrinthApp\profiles",
                @"com.modrinth.theseusapp\profiles", @"ATLauncher\instances", @"GDLauncher\instances",
                ".technic", "tlauncher", ".lunarclient",
            })
                dirs.Add(Path.Combine(AppData, d));
            foreach (string d in new[] { ".lunarclient", @"curseforge\minecraft\Instances", ".minecraft", "TLauncher" })
                dirs.Add(Path.Combine(Home, d));
        }
        // Duplicates are removed without regard to case. Where is lazy, so Directory.Exists runs
        // each time a caller enumerates the result.
        return dirs.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
    }

    /// <summary>
    /// Files directly in dir only. Any error, such as a denied or missing folder, gives an empty
    /// array.
    /// </summary>
    private static string[] SafeFiles(string dir)
    {
        try { return Directory.GetFiles(dir); }
        catch (Exception) { return new string[0]; }
    }

    /// <summary>
    /// Yields the files of dir, then goes depth more levels down, skipping folders for which skip
    /// returns true. depth 0 means dir itself only. Unreadable folders add nothing.
    /// </summary>
    private static IEnumerable<string> FilesUnder(string dir, int depth, Func<string, bool> skip)
    {
        foreach (string f in SafeFiles(dir)) yield return f;
        if (depth <= 0) yield break;
        string[] dirs = new string[0];
        try { dirs = Directory.GetDirectories(dir); } catch (Exception) { }
        foreach (string d in dirs)
        {
            if (skip(d)) continue;
            foreach (string f in FilesUnder(d, depth - 1, skip)) yield return f;
        }
    }

    /// <summary>
    /// Judged only by the folder's own name, so "saves" is skipped at any depth, also outside game
    /// folders.
    /// </summary>
    private static bool SkipGameDir(string d)
    {
        string n = Path.GetFileName(d).ToLowerInvariant();
        return n is "assets" or "saves" or "libraries" or "resourcepacks" or "shaderpacks";
    }

    /// <summary>
    /// For each existing game folder: logs that it was checked, looks up to 5 levels down for the
    /// cache folder, then opens every jar up to 8 levels down. Progress runs from 30 to 45. With 10
    /// jars, jar i=5 reports 30+75/10=37.
    /// </summary>
    private void CheckMinecraft()
    {
        var dirs = MinecraftDirs().ToList();
        if (dirs.Count == 0)
        {
            Add(Level.Info, "Minecraft", "стандартные папки Minecraft не найдены: игра может стоять в другом месте");
            return;
        }
        foreach (string dir in dirs)
        {
            Add(Level.Info, "Minecraft", $"проверена папка {dir}");
            FindDoomsDayFolder(dir, 5);
            var jars = FilesUnder(dir, 8, SkipGameDir).Where(IsJar).ToList();
            for (int i = 0; i < jars.Count; i++)
            {
                Progress($"Jar: {Path.GetFileName(jars[i])}", 30 + 15 * i / Math.Max(1, jars.Count));
                AnalyzeJar(jars[i], "Minecraft");
            }
        }
    }

    /// <summary>
    /// Reports every subfolder with the exact name checked here, case ignored, together with its
    /// change time. It goes depth more levels down and skips game data folders.
    /// </summary>
    private void FindDoomsDayFolder(string dir, int depth)
    {
        string[] subs;
        try { subs = Directory.GetDirectories(dir); } catch (Exception) { return; }
        foreach (string sub in subs)
        {
            if (Path.GetFileName(sub).Equals("doomsday", StringComparison.OrdinalIgnoreCase))
                Add(Level.Found, "Minecraft", $"папка кэша DoomsDay: {sub}, менялась {Stamp(SafeTime(sub))}");
            if (depth > 0 && !SkipGameDir(sub)) FindDoomsDayFolder(sub, depth - 1);
        }
    }

    /// <summary>
    /// Also covers jars renamed with ".disabled", which some launchers use to turn mods off.
    /// </summary>
    private static bool IsJar(string f) =>
        f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) ||
        f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase);

    /* ---------------- jar ---------------- */

    private void AnalyzeJar(string path, string section)
    {
        // Claims the path first, so a jar reached twice is analysed only once, even from parallel
        // workers.
        lock (scannedJars) { if (!scannedJars.Add(path)) return; }
        Interlocked.Increment(ref JarsScanned);

        string shown = Path.GetFileName(path);
        string? hit = Rules.StrongHit(shown);
        // A rule hit on the file name alone is Found, before the content is read.
        if (hit != null) Add(Level.Found, section, $"{shown} ({path}): в имени {hit}");

        var info = new FileInfo(path);
        string label = $"{shown} ({path})";
        try
        {
            // Files under 200 MB are hashed and checked against known hashes. Files over 300 MB
            // are not opened. A 250 MB jar is therefore not hashed but is still opened.
            if (info.Length < 200_000_000)
            {
                using SHA256 sha = SHA256.Create();
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                string hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                if (Rules.Hashes.TryGetValue(hash, out string? h))
                    Add(Level.Found, section, $"{label}: хеш совпал, это {h}");
            }
            if (info.Length > 300_000_000)
            { Skipped.Add($"Слишком большой jar, не вскрывался: {Mask(path)}"); return; }

            var f = new JarFacts();
            // ReadZip gathers facts from the archive and any nested jars into f, and Judge turns
            // them into findings.
            using (var zip = ZipFile.OpenRead(path))
                ReadZip(zip, shown, f, 0);

            Judge(f, label, section, info.Length);
        }
        catch (InvalidDataException)
        {
            // A file that is not a valid archive is flagged only when it is over 1 KiB and was
            // found in a game folder. Broken jars found by the disk walk are ignored.
            if (info.Length > 1024 && section != "Файлы на дисках")
                Add(Level.Suspicious, section, $"{label}: называется .jar, но не открывается как архив");
        }
        catch (IOException) { Skipped.Add($"Файл занят: {Mask(path)}"); }
        catch (UnauthorizedAccessException) { Skipped.Add($"Нет доступа: {Mask(path)}"); }
    }

    /// <summary>
    /// Package and marker findings are reported at once. Everything else adds points to f, and the
    /// total is reported at the end: 5 or more is Found, 3 or 4 is Suspicious.
    /// </summary>
    private void Judge(JarFacts f, string shown, string section, long size)
    {
        for (int i = 0; i < Rules.CheatPackages.GetLength(0); i++)
            if (f.Packages.Contains(Rules.CheatPackages[i, 0]))
                Add(Level.Found, section, $"{shown}: содержит код {Rules.CheatPackages[i, 1]}");

        // Both class names have to be present and the jar has to be between 21,504 and 10,485,760
        // bytes.
        if (f.NetJavaS && f.NetJavaF && size >= 21_504 && size <= 10_485_760)
            Add(Level.Found, section, $"{shown}: содержит net/java/s.class и net/java/f.class");
        // The "dd" mod id counts only together with an agent manifest or one of the core loader
        // classes.
        if (f.DdId && (f.Premain || f.NetJavaCore))
            Add(Level.Found, section, $"{shown}: это DoomsDay (мод с id dd, загрузчик net/java, агент Java)");
        if (f.Axis && size == 30_720)
            Add(Level.Found, section, $"{shown}: размер 30720 и ссылка на axisalignedbb");

        if (f.Words.Count >= 3)
            f.Point(5, "функции читов: " + string.Join(", ", f.Words.OrderBy(x => x).Take(8)));
        else if (f.Words.Count > 0)
            f.Point(2, "встречается " + string.Join(", ", f.Words.OrderBy(x => x)));

        if (f.IsMod && f.Classes >= 40 && f.RandomClasses * 10 >= f.Classes * 6)
            f.Point(3, $"код запутан: {f.RandomClasses} из {f.Classes} классов со случайными именами");

        // A game jar, a Java runtime or a server plugin that is not a client mod has its points
        // cleared and scoring stops here. Findings already added above, and the points from
        // ReadZip, no longer matter for the score.
        if (f.GameLoader || f.JavaRuntime || (f.ServerPlugin && !f.IsMod))
        { f.Reasons.Clear(); f.Score = 0; return; }

        // Attack, swing and rotation calls together are worth 5, which is enough on their own for
        // Found. Attack and swing without rotation are worth 2.
        if (f.Attack && f.Swing && f.Rotate)
            f.Point(5, "сам атакует, машет рукой и поворачивает игрока: автоматизация боя");
        else if (f.Attack && f.Swing) f.Point(2, "сам вызывает атаку со взмахом рукой");
        if (f.AttackPacket) f.Point(2, "напрямую отправляет пакет удара");

        if (f.DefinesClasses && f.Decrypts && (f.IsMod || f.Premain))
            f.Point(4, "расшифровывает и грузит скрытый код");
        else if (f.DefinesClasses && f.IsMod && f.RandomClasses * 10 >= Math.Max(1, f.Classes) * 6)
            f.Point(2, "запутанный мод сам определяет классы");

        if (f.NativeCalls && f.DefinesClasses && (f.IsMod || f.Premain))
            f.Point(3, "работает с нативной памятью и грузит код");

        if (f.Instruments && f.IsMod)
            f.Point(3, "мод перехватывает классы через Instrumentation");

        if (f.StartsPrograms && f.UsesNetwork && f.IsMod)
            f.Point(2, "мод ходит в сеть и запускает программы");
        if (f.ReadsToken && f.UsesNetwork && f.RandomClasses * 10 >= Math.Max(1, f.Classes) * 6)
            f.Point(3, "запутанный код читает токен входа и ходит в сеть");

        if (f.Robot && f.IsMod)
            f.Point(2, "мод нажимает мышь и клавиши через Robot");
        // A hint of a stealer adds points and also a Suspicious finding of its own, so it is
        // reported even when the total stays under 3.
        if (f.Stealer.Count > 0)
        {
            f.Point(3, "обращается к данным браузера или Discord: " + string.Join(", ", f.Stealer.Take(3)));
            Add(Level.Suspicious, section, $"{shown}: возможный стилер, ищет {string.Join(", ", f.Stealer.Take(3))}");
        }

        if (f.Score >= 5)
            Add(Level.Found, section, $"{shown}: похоже на чит ({f.Score} баллов): {string.Join("; ", f.Reasons)}");
        else if (f.Score >= 3)
            Add(Level.Suspicious, section, $"{shown}: стоит посмотреть ({f.Score} баллов): {string.Join("; ", f.Reasons)}");
    }

    /// <summary>
    /// Reads every entry of an archive and sets flags and points in f. Nested jars are followed two
    /// levels deep with the same f, so their facts add to the outer jar's facts. The file-name and
    /// mod-metadata checks run only at depth 0.
    /// </summary>
    private void ReadZip(ZipArchive zip, string fileName, JarFacts f, int depth)
    {
        int sounds = 0;
        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Entry names are normalised to forward slashes, so the prefix checks below work for
            // archives written with backslashes.
            string name = entry.FullName.Replace('\\', '/');
            for (int i = 0; i < Rules.CheatPackages.GetLength(0); i++)
                if (name.StartsWith(Rules.CheatPackages[i, 0], StringComparison.OrdinalIgnoreCase))
                    f.Packages.Add(Rules.CheatPackages[i, 0]);

            if (name == "net/java/s.class") f.NetJavaS = true;
            // More than 800 classes under net/minecraft/ mark the jar as the game itself, which
            // Judge then leaves unscored.
            if (name.StartsWith("net/minecraft/") && name.EndsWith(".class") && ++f.GameClasses > 800)
                f.GameLoader = true;
            // Runtime and plugin markers count only at the top level, so a runtime or plugin
            // nested inside a mod does not clear that mod's score.
            if (depth == 0 && name == "java/lang/Object.class") f.JavaRuntime = true;
            if (depth == 0 && (name == "plugin.yml" || name == "paper-plugin.yml" ||
                               name == "bungee.yml" || name == "velocity-plugin.json"))
                f.ServerPlugin = true;
            if (name == "net/java/l.class" || name == "net/java/n.class") f.NetJavaCore = true;

            if (name == "META-INF/MANIFEST.MF" && entry.Length < 20000)
            {
                string manifest = ReadText(entry, 20000);
                // An agent entry point counts unless its value starts with "kotlin". Together with
                // Fabric or Forge metadata in the same jar it adds 3 points.
                if (Regex.IsMatch(manifest, @"^(Premain-Class|Agent-Class):\s*(?!kotlin)", RegexOptions.Multiline))
                {
                    f.Premain = true;
                    if (zip.GetEntry("fabric.mod.json") != null || zip.GetEntry("META-INF/mods.toml") != null)
                        f.Point(3, "мод одновременно агент Java (Premain-Class)");
                }
            }

            // An entry of 100,000 bytes or more, with no dot in its name and only zero bytes, adds
            // 3 points. The entry name is part of the reason, so each such filler counts.
            if (entry.Length >= 100000 && !name.Contains(".") && IsAllZero(entry))
                f.Point(3, $"пустышка из нулей {name}: меняет размер и хеш файла");
            // Entries under net/ of 10,000 bytes or more, with no extension, not all zero and with
            // high byte entropy, add 2 points. The reason text is the same each time, so Point
            // counts this only once per jar.
            if (entry.Length >= 10000 && !name.EndsWith("/") && !Path.GetFileName(name).Contains(".") &&
                name.StartsWith("net/") && !IsAllZero(entry) && LooksEncrypted(entry))
                f.Point(2, "зашифрованные куски кода без расширения");
            if (name == "net/java/f.class") f.NetJavaF = true;
            if (name.StartsWith("ru/hogoshi/"))
                f.Point(1, "библиотека анимаций ru/hogoshi, частая в читах");
            if (name == "META-INF/runtime/client.flag")
                f.Point(2, "служебный файл client.flag");
            // sounds is local to this call, so only the first matching sound entry in each archive
            // adds points.
            if (Regex.IsMatch(name, "sounds/(functions|modules)/(enable|disable)", RegexOptions.IgnoreCase) && ++sounds == 1)
                f.Point(3, $"звуки включения функций: {name}");

            // Any mod metadata file marks the jar as a mod. At depth 0 the full metadata checks
            // run. Nested jars only record their id in installedIds.
            if (name == "fabric.mod.json" || name == "quilt.mod.json" ||
                name == "META-INF/mods.toml" || name == "META-INF/neoforge.mods.toml")
            {
                f.IsMod = true;
                string meta = ReadText(entry, 300000);
                if (depth == 0) ReadModMeta(meta, name, fileName, f);
                else RememberId(meta);
            }
            else if (name.EndsWith(".accesswidener") && entry.Length < 500000)
            {
                string widener = ReadText(entry, 500000);
                if (widener.Contains("net/minecraft/class_2828") && widener.Contains("net/minecraft/class_2824"))
                    f.Point(2, "открывает доступ к пакетам движения и удара");
            }
            else if (name.EndsWith(".dat") && name.StartsWith("META-INF/") && entry.Length > 4)
            {
                using Stream s = entry.Open();
                var head = new byte[4];
                // The first four bytes of a META-INF .dat entry are compared with a fixed header.
                if (s.Read(head, 0, 4) == 4 && head[0] == 'N' && head[1] == 'X' && head[2] == 'F' && head[3] == 'M')
                    f.Point(3, "зашифрованный список функций NXFM");
            }
            else if (name.EndsWith(".json") && name.Contains("/runtime/") &&
                     RandomFile.IsMatch(Path.GetFileNameWithoutExtension(name)) && entry.Length < 200000)
            {
                f.Point(2, "конфиг миксинов со случайным именем");
                Match m = Regex.Match(ReadText(entry, 200000), "\"priority\"\\s*:\\s*(\\d+)");
                if (m.Success && int.TryParse(m.Groups[1].Value, out int priority) && priority >= 5000)
                    f.Point(1, $"приоритет миксинов {priority}");
            }
            else if (name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) && depth < 2 && entry.Length < 40000000)
            {
                using var inner = new MemoryStream();
                using (Stream s = entry.Open()) s.CopyTo(inner);
                inner.Position = 0;
                try
                {
                    using var nested = new ZipArchive(inner, ZipArchiveMode.Read);
                    ReadZip(nested, fileName, f, depth + 1);
                }
                catch (InvalidDataException) { }
            }
            else if (name.EndsWith(".class", StringComparison.OrdinalIgnoreCase) && entry.Length < 3000000 && f.Classes < 60000)
            {
                if (depth == 0 && !IsLibraryClass(name))
                {
                    f.Classes++;
                    string cls = Path.GetFileNameWithoutExtension(name);
                    // Inner classes are judged by their outer name. "a$1" becomes "a", which
                    // matches RandomClass.
                    int inner = cls.IndexOf('$');
                    if (inner > 0) cls = cls.Substring(0, inner);
                    if (RandomClass.IsMatch(cls)) f.RandomClasses++;
                }
                ScanClass(entry, name, f, depth);
            }
        }
    }

    /// <summary>
    /// Reads at most limit characters, so a large metadata file is cut off instead of read whole.
    /// </summary>
    private static string ReadText(ZipArchiveEntry entry, int limit)
    {
        using var read = new StreamReader(entry.Open());
        var block = new char[limit];
        int n = read.ReadBlock(block, 0, limit);
        return new string(block, 0, n);
    }

    private static bool IsLibraryClass(string e) =>
        e.StartsWith("kotlin/") || e.StartsWith("kotlinx/") || e.StartsWith("org/") ||
        e.StartsWith("com/") || e.StartsWith("net/minecraft/") || e.StartsWith("javax/") ||
        e.StartsWith("META-INF/");

    /// <summary>
    /// Reads the whole entry and stops at the first non-zero byte. An empty entry counts as all
    /// zero.
    /// </summary>
    private static bool IsAllZero(ZipArchiveEntry entry)
    {
        using Stream s = entry.Open();
        var buf = new byte[65536];
        for (int n; (n = s.Read(buf, 0, buf.Length)) > 0;)
            for (int i = 0; i < n; i++)
                if (buf[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// Shannon entropy in bits per byte over one read of up to 64 KiB. Reads under 4096 bytes count
    /// as not encrypted. Uniform random bytes come close to 8, and the threshold is 7.8.
    /// </summary>
    private static bool LooksEncrypted(ZipArchiveEntry entry)
    {
        var counts = new int[256];
        int total = 0;
        using (Stream s = entry.Open())
        {
            var buf = new byte[65536];
            total = s.Read(buf, 0, buf.Length);
            for (int i = 0; i < total; i++) counts[buf[i]]++;
        }
        if (total < 4096) return false;
        double entropy = 0;
        foreach (int c in counts)
            if (c > 0) { double p = (double)c / total; entropy -= p * Math.Log(p, 2); }
        return entropy > 7.8;
    }

    /// <summary>
    /// Uses the mod id from the metadata. The "dd" id sets DdId, loader and runtime ids mark a game
    /// jar, missing name and author fields add 2, and a rule hit on the id adds 5. Minimap ids add
    /// an Info note.
    /// </summary>
    private void ReadModMeta(string text, string metaFile, string fileName, JarFacts f)
    {
        string? id = RememberId(text);
        if (id != null && id.Equals("dd", StringComparison.OrdinalIgnoreCase))
            f.DdId = true;
        if (id != null && Regex.IsMatch(id, @"^(fabricloader|quilt_loader|minecraft|neoforge|forge|java)$", RegexOptions.IgnoreCase))
            f.GameLoader = true;

        bool hasName = Regex.IsMatch(text, @"""?(displayName|name)""?\s*[:=]");
        bool hasAuthor = Regex.IsMatch(text, @"""?(authors?|contributors|credits)""?\s*[:=]");
        if (!hasName && !hasAuthor) f.Point(2, "в описании мода нет ни названия, ни автора");

        if (id == null) return;
        if (Regex.IsMatch(id, @"^(xaerominimap|voxelmap)", RegexOptions.IgnoreCase) ||
            id.Equals("labymod", StringComparison.OrdinalIgnoreCase))
            Add(Level.Info, "Minecraft", $"{fileName}: мини-карта {id}, новые версии показывают игроков в инвизе, на HolyWorld такие запрещены");

        string? strong = Rules.StrongHit(id);
        if (strong != null)
            f.Point(5, $"id мода {id}");
        // Compares the id with the file name once both are reduced to lowercase letters and
        // digits. Id "sodium" in "sodium-fabric.jar" passes. Id "freecam" in "xyz.jar" fails both
        // the full-word and the 4-letter-prefix test and adds 1 point.
        string file = Regex.Replace(
            fileName.ToLowerInvariant(), @"[^a-z0-9]", "");
        string word = Regex.Replace(id.ToLowerInvariant(), @"[^a-z0-9]", "");
        if (word.Length >= 3 && !file.Contains(word))
        {
            string prefix = word.Substring(0, Math.Min(4, word.Length));
            if (!file.Contains(prefix))
                f.Point(1, $"файл не похож на id мода {id}");
        }
    }

    /// <summary>
    /// Takes the first id-like key in the text, whether JSON or TOML, and adds it to installedIds
    /// under its lock because parallel workers call this too.
    /// </summary>
    private string? RememberId(string text)
    {
        Match m = Regex.Match(text, "\"?(?:id|modId|modid)\"?\\s*[:=]\\s*\"([^\"]+)\"");
        if (!m.Success) return null;
        lock (installedIds) installedIds.Add(m.Groups[1].Value);
        return m.Groups[1].Value;
    }

    /// <summary>
    /// Scans one class file. Function words in the entry path always count. It then parses the
    /// constant pool and looks at its strings and its method references for game calls and for
    /// class loading, crypto, native, network and input APIs.
    /// </summary>
    private void ScanClass(ZipArchiveEntry entry, string path, JarFacts f, int depth)
    {
        byte[] data;
        using (var ms = new MemoryStream())
        {
            using (Stream s = entry.Open()) s.CopyTo(ms);
            data = ms.ToArray();
        }

        string lowerPath = path.ToLowerInvariant();
        foreach (string w in Rules.Functions)
            if (lowerPath.Contains(w)) f.Words.Add(w);

        // Entries that do not start with the class-file magic bytes stop after the path check.
        if (data.Length < 10 || data[0] != 0xCA || data[1] != 0xFE) return;

        // пул констант класса: строки, ссылки на классы и на методы
        int count = data[8] << 8 | data[9];
        // The constant pool count sits at bytes 8 and 9, right after the magic and the version
        // fields, and the entries start at byte 10. Slot 0 is unused, which is why the loop starts
        // at 1.
        int pos = 10;
        var utf = new string?[count];
        var first = new int[count];
        var second = new int[count];
        var tags = new byte[count];
        for (int i = 1; i < count && pos + 4 < data.Length; i++)
        {
            int tag = data[pos];
            tags[i] = (byte)tag;
            // Tag 1 is a UTF-8 string with a 2-byte length. Strings of 400 bytes or more are
            // skipped but still stepped over.
            if (tag == 1)
            {
                int len = data[pos + 1] << 8 | data[pos + 2];
                if (pos + 3 + len > data.Length) return;
                if (len < 400) utf[i] = Encoding.ASCII.GetString(data, pos + 3, len);
                pos += 3 + len;
            }
            else if (tag is 7 or 8 or 16 or 19 or 20)
            {
                first[i] = data[pos + 1] << 8 | data[pos + 2];
                pos += 3;
            }
            else if (tag is 9 or 10 or 11 or 12)
            {
                first[i] = data[pos + 1] << 8 | data[pos + 2];
                second[i] = data[pos + 3] << 8 | data[pos + 4];
                pos += 5;
            }
            else if (tag is 3 or 4 or 17 or 18) pos += 5;
            else if (tag is 5 or 6) { pos += 9; i++; }
            else if (tag == 15) pos += 4;
            else return;
        }

        // Nested jars and library-prefixed classes still give axis, license and game-call signals,
        // but not the function words, stealer paths or generic API calls.
        bool library = depth > 0 || IsLibraryClass(path);
        for (int i = 1; i < count; i++)
        {
            if (tags[i] == 1 && utf[i] != null && utf[i]!.Length >= 4)
            {
                string text = utf[i]!;
                string lower = text.ToLowerInvariant();
                if (!library)
                    foreach (string w in Rules.Functions)
                        if (lower.Contains(w)) f.Words.Add(w);
                if (lower.Contains("axisalignedbb")) f.Axis = true;
                if (text == "verifyLicenseKey" || text == "bypassGate" || text == "getAdminAccess")
                    f.Point(3, $"проверка лицензии клиента ({text})");
                if (!library && Regex.IsMatch(text, @"(Login Data|Local State|discord.*(leveldb|Local Storage)|wallet\.dat)$", RegexOptions.IgnoreCase))
                    f.Stealer.Add(text);
            }
            else if (tags[i] == 10 || tags[i] == 11)
            {
                // Resolves a method reference to its owner through the class entry's UTF-8 name,
                // and to its member name through the name-and-type entry. Indices out of range or
                // entries of the wrong type are skipped.
                if (first[i] >= count || second[i] >= count) continue;
                string? owner = tags[first[i]] == 7 && first[first[i]] < count ? utf[first[first[i]]] : null;
                string? member = tags[second[i]] == 12 && first[second[i]] < count ? utf[first[second[i]]] : null;
                if (owner == null || member == null) continue;

                if (owner.StartsWith("net/minecraft/"))
                {
                    // Game calls are matched by intermediary names or mapped names, in libraries
                    // too.
                    if (member == "method_2918" ||
                        owner == "net/minecraft/client/multiplayer/MultiPlayerGameMode" && member == "attack")
                        f.Attack = true;
                    if (member == "method_6104" || member == "swing") f.Swing = true;
                    if (member is "method_36456" or "method_36457" or "setYRot" or "setXRot") f.Rotate = true;
                    if (member == "method_34206") f.AttackPacket = true;
                    if (member == "method_1674" || member == "getAccessToken") f.ReadsToken = true;
                }
                else if (!library)
                {
                    string call = owner + "." + member;
                    if (call == "java/lang/ClassLoader.defineClass" ||
                        call == "java/lang/invoke/MethodHandles$Lookup.defineClass" ||
                        member == "defineAnonymousClass")
                        f.DefinesClasses = true;
                    else if (owner == "javax/crypto/Cipher" && member == "doFinal")
                        f.Decrypts = true;
                    else if (owner == "java/lang/instrument/Instrumentation" &&
                             (member is "retransformClasses" or "addTransformer" or "redefineClasses"))
                        f.Instruments = true;
                    else if (call == "java/lang/Runtime.exec" || call == "java/lang/ProcessBuilder.start")
                        f.StartsPrograms = true;
                    else if (owner is "com/sun/jna/NativeLibrary" or "com/sun/jna/Function" or "com/sun/jna/Native")
                        f.NativeCalls = true;
                    else if (call is "java/lang/System.load" or "java/lang/System.loadLibrary" or "java/lang/Runtime.load")
                        f.NativeCalls = true;
                    else if (call is "java/net/URL.openConnection" or "java/net/URL.openStream" or
                             "java/net/http/HttpClient.send" or "java/net/http/HttpClient.sendAsync" or
                             "java/nio/channels/SocketChannel.connect" or "java/net/Socket.connect")
                        f.UsesNetwork = true;
                    else if (owner == "java/awt/Robot" && (member == "mousePress" || member == "keyPress"))
                        f.Robot = true;
                }
            }
        }
    }

    /* ---------------- настройки читов ---------------- */

    private void CheckCheatConfigs()
    {
        // Goes up to 6 levels below each game folder, skipping game data folders, and looks at
        // text config files outside the versions and logs folders.
        foreach (string dir in MinecraftDirs())
            foreach (string file in FilesUnder(dir, 6, SkipGameDir))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".json" && ext != ".cfg" && ext != ".toml" && ext != ".txt") continue;
                string where = file.Replace('/', '\\').ToLowerInvariant();
                if (where.Contains(@"\versions\") || where.Contains(@"\logs\")) continue;
                ScanConfigFile(file);
            }
    }

    /// <summary>
    /// Files under 40 bytes or over 5 MB are skipped. A file is reported only when it holds at
    /// least 3 recognised cheat module blocks. Enabled modules and modules with a key are listed. A
    /// key value of -1 counts as no key.
    /// </summary>
    private void ScanConfigFile(string file)
    {
        var info = new FileInfo(file);
        if (info.Length < 40 || info.Length > 5_000_000) return;
        string text;
        try { text = File.ReadAllText(file); }
        catch (Exception) { return; }

        var modules = new List<string>();
        var active = new List<string>();
        var assigned = new List<string>();
        foreach (Match m in ModuleBlock.Matches(text))
        {
            string name = m.Groups[1].Value;
            if (!CheatModules.Contains(name)) continue;
            modules.Add(name);
            if (m.Groups[3].Value == "true") active.Add(name);
            if (m.Groups[2].Value != "-1") assigned.Add($"{name} на клавише {m.Groups[2].Value}");
        }

        if (modules.Count < 3) return;
        string time = Stamp(info.LastWriteTimeUtc);
        string detail = $"настройки чит-клиента, {modules.Count} читерских модулей, изменён {time}";
        if (active.Count > 0) detail += $"; включены: {string.Join(", ", active)}";
        if (assigned.Count > 0) detail += $"; на кнопках: {string.Join(", ", assigned)}";
        Add(Level.Found, "Настройки читов", $"{file}: {detail}");
    }

    /* ---------------- логи Minecraft ---------------- */

    private void CheckLogs()
    {
        // enabled maps a mod id to the first log file name that listed it. servers maps a host to
        // the newest change time of a log that connected to it.
        var enabled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var servers = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // For each game folder, looks in its own logs folder and in the logs of launcher instances
        // below it, at the 25 newest files per folder.
        foreach (string dir in MinecraftDirs())
            foreach (string logDir in Directory.GetDirectories(dir, "logs", SearchOption.TopDirectoryOnly)
                         .Concat(LogsBelow(dir)).Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (string log in SafeFiles(logDir).OrderByDescending(SafeTime).Take(25))
                    ScanLog(log, enabled, servers);

        foreach (var kv in enabled)
        {
            // Loader, game and library ids are left out of the report.
            if (Regex.IsMatch(kv.Key, @"^(fabric|fabricloader|java|minecraft|mixinextras|org_|com_|net_|forge|neoforge|quilt)", RegexOptions.IgnoreCase)) continue;
            string? hit = Rules.StrongHit(kv.Key);
            if (kv.Key.Equals("dd", StringComparison.OrdinalIgnoreCase))
                Add(Level.Found, "Логи Minecraft", $"загружался мод dd, так называет себя DoomsDay, лог {kv.Value}");
            else if (hit != null)
                Add(Level.Found, "Логи Minecraft", $"загружался мод {kv.Key}, лог {kv.Value}");
            else if (!installedIds.Contains(kv.Key))
                Add(Level.Suspicious, "Логи Minecraft", $"мод {kv.Key} был загружен (лог {kv.Value}), а файла с таким id сейчас нет: могли удалить");
        }
        // Only the 12 servers with the newest log times are listed.
        foreach (var kv in servers.OrderByDescending(x => x.Value).Take(12))
            Add(Level.Info, "Подключения", $"заходил на {kv.Key}, лог от {kv.Value.ToLocalTime():dd.MM.yyyy}");
    }

    // папки logs у экземпляров лаунчеров
    private static IEnumerable<string> LogsBelow(string dir)
    {
        string[] instances;
        try { instances = Directory.GetDirectories(dir); }
        catch (Exception) { yield break; }
        foreach (string instance in instances)
        {
            string game = Path.Combine(instance, @"game\logs");
            string plain = Path.Combine(instance, "logs");
            if (Directory.Exists(plain)) yield return plain;
            if (Directory.Exists(game)) yield return game;
            string nested = Path.Combine(instance, @"Minecraft\game\logs");
            if (Directory.Exists(nested)) yield return nested;
        }
    }

    /// <summary>
    /// Reads a .log or gzipped log line by line, up to about 60 million characters. It gathers the
    /// mod list, cheat chat output and server connections.
    /// </summary>
    private void ScanLog(string path, Dictionary<string, string> enabled, Dictionary<string, DateTime> servers)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext != ".log" && ext != ".gz") return;

        string name = Path.GetFileName(path);
        DateTime modified = File.GetLastWriteTimeUtc(path);
        try
        {
            using Stream raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using Stream inp = ext == ".gz" ? new GZipStream(raw, CompressionMode.Decompress) : raw;
            using var reader = new StreamReader(inp, Encoding.UTF8);
            string? line;
            bool loadingList = false;
            long scanned = 0;
            while ((line = reader.ReadLine()) != null && scanned < 60_000_000)
            {
                scanned += line.Length;
                // A "Loading N mods:" line starts a list. Each following "- id " line records that
                // id, other indented lines are skipped, and the first unindented line ends the
                // list.
                if (Regex.IsMatch(line, @"Loading \d+ mods:"))
                {
                    loadingList = true;
                    continue;
                }
                if (loadingList)
                {
                    Match m = Regex.Match(line, @"^\s*- ([A-Za-z0-9_.-]+) ");
                    if (m.Success)
                    {
                        if (!enabled.ContainsKey(m.Groups[1].Value)) enabled[m.Groups[1].Value] = name;
                        continue;
                    }
                    if (line.StartsWith("\t") || line.StartsWith(" ")) continue;
                    loadingList = false;
                }

                // Chat lines are checked only for the logger tag and are not parsed further, so
                // text typed in chat cannot add a fake server connection.
                int chat = line.IndexOf("[CHAT]", StringComparison.Ordinal);
                if (chat >= 0)
                {
                    if (Regex.IsMatch(line.Substring(chat + 6), @"^\s*\[(UseLogger|Use Logger)\]"))
                        Add(Level.Found, "Логи Minecraft", $"в {name} вывод модуля чит-клиента Use Logger");
                    continue;
                }

                Match conn = Regex.Match(line, @"Connecting to ([^,\s]+), (\d+)");
                if (conn.Success)
                {
                    string host = conn.Groups[1].Value;
                    // Keeps the latest log time seen for each host.
                    if (!servers.TryGetValue(host, out DateTime seen) || seen < modified) servers[host] = modified;
                }
            }
        }
        catch (InvalidDataException) { }
        catch (IOException) { Skipped.Add($"Лог занят: {name}"); }
    }

    /* ---------------- файлы на дисках ---------------- */

    private static bool SkipDiskDir(string d)
    {
        string p = d.ToLowerInvariant();
        string name = Path.GetFileName(p);
        if (name is "windows" or "$recycle.bin" or "system volume information" or "node_modules" or ".git" or "winsxs" or "$windows.~bt" or "$windows.~ws") return true;
        if (p.EndsWith(@"\appdata\local\packages"))   return true;
        if (p.EndsWith(@"\appdata\local\microsoft"))  return true;
        if (p.EndsWith(@"\appdata\roaming\microsoft\windows\recent")) return true;
        if (p.EndsWith(@"\programdata\microsoft"))    return true;
        if (p.EndsWith(@"\program files\windowsapps")) return true;
        return false;
    }

    /// <summary>
    /// Walks every ready fixed or removable drive, or only extraDirs in fixture mode. It checks
    /// folder and file names within the DiskSeconds budget, then opens the collected jars and
    /// binaries in parallel for up to 180 more seconds.
    /// </summary>
    private void WalkDisks()
    {
        var roots = new List<string>();
        if (fixture)
        {
            foreach (var d in extraDirs) roots.Add(d);
        }
        else foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                if (d.DriveType is DriveType.Fixed or DriveType.Removable)
                    roots.Add(d.RootDirectory.FullName);
                if (d.DriveType == DriveType.Removable)
                    Add(Level.Info, "Флешки", $"сейчас подключён съёмный диск {d.Name}, его файлы тоже проверены");
            }
            catch (Exception) { }
        }

        var watch = Stopwatch.StartNew();
        int limit = opt.DiskSeconds;
        var found = new List<string>();
        bool stop = false;
        foreach (string root in roots)
        {
            // A stack gives a depth-first walk. The time and cancel checks run once per directory,
            // so a huge single directory can overrun the budget.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                if (Cancel) { stop = true; break; }
                if (watch.Elapsed.TotalSeconds > limit)
                {
                    Skipped.Add($"Обход дисков остановлен по времени, {FilesWalked} файлов просмотрено");
                    stop = true;
                    break;
                }

                string dir = stack.Pop();
                string[] subs = new string[0];
                try { subs = Directory.GetDirectories(dir); }
                catch (Exception) { }

                foreach (string sub in subs)
                {
                    // Skipped folders are never pushed, so nothing below them is walked.
                    try { if (SkipDiskDir(sub)) continue; }
                    catch (Exception) { continue; }

                    try { CheckFolderName(sub); }
                    catch (Exception) { }
                    stack.Push(sub);
                }

                foreach (string file in SafeFiles(dir))
                {
                    FilesWalked++;
                    // Every 5000 files, reports progress between 55 and 75. With a 120-second
                    // limit and 30 seconds elapsed: 55 + min(20, 5) = 60.
                    if (FilesWalked % 5000 == 0)
                        Progress($"Диски: {FilesWalked} файлов",
                            55 + Math.Min(20, (int)(watch.Elapsed.TotalSeconds / limit * 20)));
                    try { CheckFile(file, found); }
                    catch (Exception) { }
                }
            }
            if (stop) break;
        }

        // самые свежие первыми
        found = found.Where(j => !scannedJars.Contains(j))
                     .OrderByDescending(SafeTime).ToList();
        // Jars not yet opened plus the 4000 newest binaries, merged and ordered newest first. The
        // most recently changed files are analysed first if time runs out.
        var work = found.Select(j => new KeyValuePair<string, bool>(j, true))
            .Concat(binaries.OrderByDescending(SafeTime).Take(4000).Select(b => new KeyValuePair<string, bool>(b, false)))
            .OrderByDescending(x => SafeTime(x.Key)).ToList();
        int done = 0, left = 0;
        // A fixed 180-second budget for the parallel phase, counted from the end of the walk.
        double stopAt = watch.Elapsed.TotalSeconds + 180;

        // Uses the processor count minus one, kept between 2 and 6 threads. 4 cores give 3, 2
        // cores give 2 and 16 cores give 6.
        var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Math.Min(6, Environment.ProcessorCount - 1)) };
        Parallel.ForEach(work, options, item =>
        {
            // Items reached after a cancel or after the time runs out are counted, not analysed,
            // and reported as left over.
            if (Cancel || watch.Elapsed.TotalSeconds > stopAt) { Interlocked.Increment(ref left); return; }
            try
            {
                if (item.Value) AnalyzeJar(item.Key, "Файлы на дисках");
                else AnalyzeBinary(item.Key, "Программы");
            }
            catch (Exception) { Skipped.Add($"Не разобран: {Mask(item.Key)}"); }
            int d = Interlocked.Increment(ref done);
            // Every 25 items, reports progress between 75 and 85. With 200 items, the 100th gives
            // 75 + 1000/200 = 80.
            if (d % 25 == 0) Progress($"Разбор: {Path.GetFileName(item.Key)}", 75 + 10 * d / Math.Max(1, work.Count));
        });

        if (left > 0) Skipped.Add($"Не всё успели вскрыть: осталось {left} jar и программ");
    }

    /// <summary>
    /// Unreadable paths get MinValue, so they sort last in the newest-first orders.
    /// </summary>
    private static DateTime SafeTime(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception) { return DateTime.MinValue; }
    }

    /// <summary>
    /// Looks only at folders changed in the last 30 days. A rule hit is Suspicious. A match only on
    /// the moderator pattern becomes a capped weak entry.
    /// </summary>
    private void CheckFolderName(string dir)
    {
        string name = Path.GetFileName(dir);
        string? hit = Rules.StrongHit(name);
        if (hit == null && !Rules.ModeratorRecent.IsMatch(name)) return;
        DateTime changed;
        try { changed = Directory.GetLastWriteTimeUtc(dir); }
        catch (Exception) { return; }
        if (DateTime.UtcNow - changed > TimeSpan.FromDays(30)) return;
        if (hit != null)
        {
            Add(Level.Suspicious, "Файлы на дисках", $"папка {dir}: в имени {hit}, менялась {Stamp(changed)}");
            return;
        }
        AddWeak("Слабые совпадения: папки за 30 дней", dir);
    }

    private void CheckFile(string file, List<string> jars)
    {
        string name = Path.GetFileName(file);
        string ext = Path.GetExtension(name).ToLowerInvariant();
        long size;

        // Executables are only collected here, within the user and game paths that
        // BinaryWorthReading accepts or anywhere in fixture mode, and are analysed after the walk.
        if ((ext == ".exe" || ext == ".dll") && (fixture || BinaryWorthReading(file)))
            lock (binaries) binaries.Add(file);

        if (ext is ".exe" or ".jar" or ".zip" or ".rar")
        {
            string? hit = Rules.StrongHit(name);
            // A name hit on an exe is cleared if its signer matches TrustedSigner and
            // Native.Trusted accepts the file.
            if (hit != null && ext == ".exe")
            {
                string? signer = Signer(file);
                if (signer != null && TrustedSigner.IsMatch(signer) && Native.Trusted(file)) hit = null;
            }
            // Name hits on .jar or .exe are Found and on archives Suspicious. Without a hit, the
            // moderator list gives a weak entry, and an exe matching Rules.Tools is Suspicious.
            if (hit != null)
                Add(ext is ".jar" or ".exe" ? Level.Found : Level.Suspicious, "Файлы на дисках", $"{file}: в имени {hit}");
            else if (Rules.ModeratorFiles.IsMatch(name))
                AddWeak("Слабые совпадения: файлы по списку", file);
            else if (ext == ".exe" && Rules.Tools.IsMatch(name))
                Add(Level.Suspicious, "Файлы на дисках", $"{file}: инжектор, кликер или чистильщик");
        }

        // Jars are put aside for the parallel phase, so the size checks below never apply to them.
        if (ext == ".jar")
        {
            jars.Add(file);
            return;
        }

        try { size = new FileInfo(file).Length; }
        catch (Exception) { return; }

        // Exact byte sizes. The 30,720 check also needs the given class path somewhere in the
        // file's bytes.
        if (size == 9_400_174)
            Add(Level.Suspicious, "Файлы на дисках", $"{file}: размер 9400174, как у известного файла из списка");
        if (size == 30_720 && FileContains(file, "net/minecraft/util/math/axisalignedbb"))
            Add(Level.Found, "Файлы на дисках", $"{file}: размер 30720 и ссылка на axisalignedbb");
        // Unsigned exe files between 12 MiB and 25 MiB inside the home folder become weak entries.
        if (ext == ".exe" && size >= 12_582_912 && size <= 26_214_400 &&
            file.StartsWith(Home, StringComparison.OrdinalIgnoreCase) && !IsSigned(file))
            AddWeak("Слабые совпадения: неподписанные exe 12-25 МБ", file);

        // .properties and .ini files are reported only when a name rule or the moderator pattern
        // matches and they were changed within 30 days.
        if (ext != ".properties" && ext != ".ini") return;
        string? configHit = Rules.StrongHit(name);
        if (configHit == null && !Rules.ModeratorRecent.IsMatch(name)) return;
        DateTime changed;
        try { changed = File.GetLastWriteTimeUtc(file); }
        catch (IOException) { return; }
        if (DateTime.UtcNow - changed > TimeSpan.FromDays(30)) return;
        if (configHit != null)
        {
            Add(Level.Suspicious, "Файлы на дисках", $"{file}: настройки, в имени {configHit}, менялся {Stamp(changed)}");
            return;
        }
        AddWeak("Слабые совпадения: настройки за 30 дней", file);
    }

    /// <summary>
    /// Reads the whole file as ASCII and lowercases it. The callers only reach this after an exact
    /// size match, which keeps the file small.
    /// </summary>
    private static bool FileContains(string file, string text)
    {
        try { return Encoding.ASCII.GetString(File.ReadAllBytes(file)).ToLowerInvariant().Contains(text); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Counts how many distinct words from the list occur in text, comparing case exactly. When
    /// found is given, each one is also added to it.
    /// </summary>
    private static int Hits(string text, string[] words, List<string>? found)
    {
        int n = 0;
        foreach (string w in words)
            if (text.IndexOf(w, StringComparison.Ordinal) >= 0) { n++; if (found != null) found.Add(w); }
        return n;
    }

    /// <summary>
    /// Scores a PE file from 40 KB to 80 MB. Named runtime files are skipped, a known cheat signer
    /// is Found, and files trusted by signer are skipped. The rest are checked by hash and by
    /// strings, then scored.
    /// </summary>
    private void AnalyzeBinary(string path, string section)
    {
        var info = new FileInfo(path);
        if (info.Length < 40_000 || info.Length > 80_000_000) return;
        string lowerName = Path.GetFileName(path).ToLowerInvariant();
        if (Regex.IsMatch(lowerName,
            @"^(jvm|java|jli|jdwp|instrument|jimage|verify|zip|net|nio|coreclr|clrjit|singlefilehost|hostfxr|hostpolicy|chrome_elf|msys-2\.0)\.(dll|exe)$")) return;
        string? signer = Signer(path);
        if (signer != null && CheatSigner.IsMatch(signer))
            Add(Level.Found, section, $"{Path.GetFileName(path)} ({path}): подпись как у образца лоадера Nursultan: {signer}");
        if (signer != null && TrustedSigner.IsMatch(signer) && Native.Trusted(path)) return;

        byte[] buf;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            // At most the first 40,000,000 bytes are read. A 60 MB file is scanned only partly and
            // is not hashed.
            buf = new byte[Math.Min(info.Length, 40_000_000)];
            int n = 0;
            for (int r; n < buf.Length && (r = stream.Read(buf, n, buf.Length - n)) > 0; n += r) { }
        }
        // Files that do not start with the MZ header are skipped.
        if (buf.Length < 2 || buf[0] != 0x4D || buf[1] != 0x5A) return;
        if (SelfHash != null && info.Length == SelfLength)
            using (var h = SHA256.Create())
                if (BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(path))) == SelfHash) return;

        // The hash is compared only when the whole file fit into the buffer, because a partial
        // read would give the wrong hash.
        if (info.Length <= buf.Length)
            using (var sha = SHA256.Create())
                if (Rules.Hashes.TryGetValue(BitConverter.ToString(sha.ComputeHash(buf)).Replace("-", "").ToLowerInvariant(), out string? hash))
                    Add(Level.Found, section, $"{Path.GetFileName(path)} ({path}): хеш совпал, это {hash}");

        var sb = new StringBuilder();
        // Dropping zero bytes joins UTF-16 ASCII text, so "K\0i\0l\0l" becomes "Kill" and wide
        // strings are found alongside narrow ones.
        for (int i = 0; i < buf.Length; i++) if (buf[i] != 0) sb.Append((char)buf[i]);
        string text = sb.ToString().ToLowerInvariant();
        var cheatList = new List<string>();
        var targets = new List<string>();
        int inject = Hits(text, InjectApis, null);
        int jvm = Hits(text, JvmInternals, null);
        int java = Hits(text, JavaTargets, targets);
        int words = Hits(text, CheatWords, cheatList);
        int load = Hits(text, Loaders, null);
        int pack = Hits(text, Packers, null);

        // Example: 3 cheat words (+5) and 2 injection APIs with a Java target (+4) give 9, which
        // is Found. A single cheat word (+3) with a packer section (+1) gives 4, which is
        // Suspicious.
        int score = 0;
        var reasons = new List<string>();
        if (words >= 3)
        {
            score += 5;
            reasons.Add($"названия читов и функций: {string.Join(", ", cheatList.Take(5))}");
        }
        else if (words > 0) { score += 3; reasons.Add($"встречается {string.Join(", ", cheatList)}"); }

        if (inject >= 2 && java >= 1)
        {
            score += 4;
            reasons.Add($"умеет писать в память чужого процесса, цель: {string.Join(", ", targets.Take(3))}");
        }
        else if (inject >= 3 && load >= 2)
        {
            score += 3;
            reasons.Add("умеет писать в память чужого процесса и проверяет лицензию с привязкой к железу, как лоадеры");
        }

        if (jvm >= 2 && java >= 1 && inject >= 1)
        {
            score += 3;
            reasons.Add("работает с внутренностями запущенной Java");
        }
        if (pack > 0 && score > 0)
        {
            score += 1;
            reasons.Add("упакован защитой от разбора");
        }

        // Adds 3 on its own, so a packed binary with no other signal is reported as Suspicious.
        if (LooksProtected(buf))
        {
            score += 3;
            reasons.Add("содержимое скрыто упаковщиком, код не прочитать" +
                        (signer != null ? $", подпись: {signer}" : ", подписи нет"));
        }

        if (score == 0) return;
        string shown = Path.GetFileName(path);
        if (score >= 5)
            Add(Level.Found, section, $"{shown} ({path}): похоже на лоадер или инжектор чита ({score} баллов): {string.Join("; ", reasons)}");
        else if (score >= 3)
            Add(Level.Suspicious, section, $"{shown} ({path}): стоит посмотреть ({score} баллов): {string.Join("; ", reasons)}");
    }

    /// <summary>
    /// Returns the CN of the embedded certificate's subject, without quotes, or the whole subject
    /// if there is no CN. Unsigned or unreadable files give null.
    /// </summary>
    private static string? Signer(string path)
    {
        try
        {
            X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
            var c2 = new X509Certificate2(cert);
            string s = c2.Subject;
            Match m = Regex.Match(s, @"CN=""?([^,""]+)");
            return m.Success ? m.Groups[1].Value : s;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Parses PE headers from the buffer: the header offset at 60, the "PE" signature, the section
    /// count at +6 and the optional header size at +20. It then reads the 40-byte section entries,
    /// with raw size at +16 and file offset at +20.
    /// </summary>
    private static bool LooksProtected(byte[] buf)
    {
        if (buf.Length < 1024) return false;
        int pe = BitConverter.ToInt32(buf, 60);
        if (pe < 0 || pe + 24 >= buf.Length || buf[pe] != 0x50 || buf[pe + 1] != 0x45) return false;
        int sections = BitConverter.ToUInt16(buf, pe + 6);
        int optHeader = BitConverter.ToUInt16(buf, pe + 20);
        int sh = pe + 24 + optHeader;

        int empty = 0;
        double entropy = 0;
        long entropyLen = 0;
        for (int i = 0; i < sections && sh + 40 * (i + 1) <= buf.Length; i++)
        {
            int size = BitConverter.ToInt32(buf, sh + 40 * i + 16);
            int at = BitConverter.ToInt32(buf, sh + 40 * i + 20);
            if (size <= 0) { empty++; continue; }
            if (at < 0 || at >= buf.Length) continue;
            int n = Math.Min(size, Math.Min(buf.Length - at, 4_000_000));
            // Only a section larger than every one before it is measured, so the entropy that
            // remains belongs to the largest section of at least 4096 bytes.
            if (n < 4096 || size <= entropyLen) continue;
            var counts = new int[256];
            for (int k = 0; k < n; k++) counts[buf[at + k]]++;
            double e = 0;
            foreach (int c in counts)
                if (c > 0) { double p = (double)c / n; e -= p * Math.Log(p, 2); }
            entropy = e; entropyLen = size;
        }
        // The largest section must make up at least 80 percent of the buffer. For a 1,000,000-byte
        // buffer, a 700,000-byte section fails. There must also be at least 3 sections with no raw
        // data and an entropy above 6.9.
        if (entropyLen * 10 < buf.Length * 8) return false;
        return empty >= 3 && entropy > 6.9;
    }

    /* ---------------- история запусков ---------------- */

    private static string Rot13(string text)
    {
        // Shifts each ASCII letter by 13 and leaves other characters as they are. For example
        // "Wnin.rkr" becomes "Java.exe".
        var b = new StringBuilder(text.Length);
        foreach (char c in text)
            if (c >= 'a' && c <= 'z') b.Append((char)('a' + (c - 'a' + 13) % 26));
            else if (c >= 'A' && c <= 'Z') b.Append((char)('A' + (c - 'A' + 13) % 26));
            else b.Append(c);
        return b.ToString();
    }

    /// <summary>
    /// Converts UTC to local time for display.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    private void HistoryHit(string source, string file, DateTime? when)
    {
        // Takes the last path part, with any trailing backslash removed first. A rule hit is
        // Found, and a tool-pattern match is Suspicious.
        string name = Path.GetFileName(file.TrimEnd('\\'));
        string? hit = Rules.StrongHit(name);
        string time = when.HasValue ? ", запуск " + Stamp(when.Value) : "";
        if (hit != null)
        {
            Add(Level.Found, "История запусков", $"{source}: {file}: в имени {hit}{time}");
            return;
        }
        if (Rules.Tools.IsMatch(name))
            Add(Level.Suspicious, "История запусков", $"{source}: {file}{time}");
    }

    /// <summary>
    /// Reads launch traces in order: UserAssist, MuiCache and recent shortcuts for the current
    /// user. BAM and Prefetch follow only when running as administrator.
    /// </summary>
    private void CheckHistory()
    {
        using (RegistryKey? assist = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist"))
            if (assist != null)
                foreach (string guid in assist.GetSubKeyNames())
                {
                    using RegistryKey? counts = assist.OpenSubKey(guid + @"\Count");
                    if (counts == null) continue;
                    foreach (string value in counts.GetValueNames())
                    {
                        DateTime? when = null;
                        // Value names are ROT13-encoded paths. A time is taken from offset 60 when
                        // the data is at least 68 bytes long, and a zero there means no time.
                        if (counts.GetValue(value) is byte[] data && data.Length >= 68)
                        {
                            long time = BitConverter.ToInt64(data, 60);
                            if (time > 0) when = DateTime.FromFileTimeUtc(time);
                        }
                        HistoryHit("UserAssist", Rot13(value), when);
                    }
                }

        using (RegistryKey? mui = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache"))
            if (mui != null)
                foreach (string value in mui.GetValueNames())
                {
                    // Cuts the ".FriendlyAppName" suffix so the name check sees the executable
                    // path.
                    int cut = value.LastIndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                    HistoryHit("MuiCache", cut > 0 ? value.Substring(0, cut) : value, null);
                }

        // Each shortcut's name, without .lnk, is checked with the shortcut's change time.
        string recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (Directory.Exists(recent))
            foreach (string link in Directory.GetFiles(recent, "*.lnk"))
                HistoryHit("Недавние файлы", Path.GetFileNameWithoutExtension(link), File.GetLastWriteTimeUtc(link));

        // Without administrator rights, only the per-user traces above are checked.
        if (!IsAdmin())
        {
            Skipped.Add("Prefetch и BAM: нужны права администратора");
            return;
        }

        using (RegistryKey? bam = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings"))
            if (bam != null)
                foreach (string user in bam.GetSubKeyNames())
                {
                    using RegistryKey? entries = bam.OpenSubKey(user);
                    if (entries == null) continue;
                    foreach (string value in entries.GetValueNames())
                    {
                        // Each value's data starts with a FILETIME read as the launch time. Data
                        // under 8 bytes gives no time.
                        DateTime? when = entries.GetValue(value) is byte[] data && data.Length >= 8
                            ? DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, 0))
                            : null;
                        HistoryHit("BAM", value, when);
                    }
                }

        string prefetch = Path.Combine(Windows, "Prefetch");
        if (Directory.Exists(prefetch))
        {
            string[] traces = Directory.GetFiles(prefetch, "*.pf");
            // An empty Prefetch folder is reported by itself, since it can mean the folder was
            // cleared.
            if (traces.Length == 0)
                Add(Level.Suspicious, "История запусков", "папка Prefetch пустая: её могли очистить");
            // Strips the 8-hex-digit suffix, so "JAVAW.EXE-1A2B3C4D" becomes "JAVAW.EXE" before
            // the name check.
            foreach (string trace in traces)
                HistoryHit("Prefetch",
                    Regex.Replace(Path.GetFileNameWithoutExtension(trace), "-[0-9A-F]{8}$", ""),
                    File.GetLastWriteTimeUtc(trace));
        }
    }

    private void CheckShellBags()
    {
        using RegistryKey? bags = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU");
        // Starts a recursive walk of the folder-view history key.
        if (bags != null) WalkBag(bags, 0);
    }

    private void WalkBag(RegistryKey key, int depth)
    {
        // Recursion stops below 12 levels.
        if (depth > 12) return;
        foreach (string value in key.GetValueNames())
        {
            if (!(key.GetValue(value) is byte[] data) || data.Length < 8) continue;
            // Decodes each binary value as UTF-16 and checks every run of at least 4 letters,
            // digits or path characters against the name rules.
            foreach (Match m in Regex.Matches(Encoding.Unicode.GetString(data), @"[A-Za-zА-Яа-яЁё0-9 ._\-()]{4,}"))
            {
                string? hit = Rules.StrongHit(m.Value);
                if (hit != null)
                    Add(Level.Suspicious, "История запусков", $"открывали папку {m.Value.Trim()}: в имени {hit}");
            }
        }
        foreach (string sub in key.GetSubKeyNames())
        {
            using RegistryKey? child = key.OpenSubKey(sub);
            if (child != null) WalkBag(child, depth + 1);
        }
    }

    /* ---------------- флешки, корзина, журналы ---------------- */

    private void CheckUsb()
    {
        using RegistryKey? usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USBSTOR");
        // With no USBSTOR key there is no storage device history, and only an Info line is added.
        if (usb == null)
        {
            Add(Level.Info, "Флешки", "история USB-накопителей пуста");
            return;
        }

        var devices = new List<KeyValuePair<DateTime, string>>();
        foreach (string model in usb.GetSubKeyNames())
        {
            using RegistryKey? modelKey = usb.OpenSubKey(model);
            if (modelKey == null) continue;
            foreach (string serial in modelKey.GetSubKeyNames())
            {
                using RegistryKey? device = modelKey.OpenSubKey(serial);
                if (device == null) continue;
                // Uses the device's friendly name when there is one, otherwise the model key name.
                // A device with no time gets MinValue, which sorts last and is shown as "date
                // unknown".
                string name = device.GetValue("FriendlyName") as string ?? model;
                DateTime? time = Native.KeyTime(device);
                devices.Add(new KeyValuePair<DateTime, string>(time ?? DateTime.MinValue, name));
            }
        }

        foreach (var device in devices.OrderByDescending(x => x.Key).Take(20))
        {
            // Of the 20 newest devices, those with a time less than 6 hours ago are Suspicious.
            // The others are Info.
            bool recent = device.Key != DateTime.MinValue && DateTime.UtcNow - device.Key < TimeSpan.FromHours(6);
            Add(recent ? Level.Suspicious : Level.Info, "Флешки",
                device.Value + ", примерно " +
                (device.Key == DateTime.MinValue ? "дата неизвестна" : Stamp(device.Key)) +
                (recent ? ": подключали в последние часы" : ""));
        }
    }

    /// <summary>
    /// Reads the recycle bin records of the current user on each fixed drive.
    /// </summary>
    private void CheckRecycleBin()
    {
        string sid = System.Security.Principal.WindowsIdentity.GetCurrent().User.Value;
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
            string bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid);
            if (!Directory.Exists(bin)) continue;
            foreach (string record in Directory.GetFiles(bin, "$I*"))
            {
                byte[] data = File.ReadAllBytes(record);
                // A record holds a version at offset 0 and the deletion time at 16. The path
                // starts at 28 for version 2 and at 24 for earlier versions. Records under 28
                // bytes are skipped.
                if (data.Length < 28) continue;
                long version = BitConverter.ToInt64(data, 0);
                DateTime deleted = DateTime.FromFileTimeUtc(BitConverter.ToInt64(data, 16));
                int at = version >= 2 ? 28 : 24;
                string original = Encoding.Unicode.GetString(data, at, data.Length - at).TrimEnd('\0');
                string? hit = Rules.StrongHit(Path.GetFileName(original));
                // A rule hit on the deleted file's name is Found. Otherwise a .jar deleted less
                // than 3 days ago is Suspicious.
                if (hit != null)
                    Add(Level.Found, "Корзина", $"удалён {original}: в имени {hit}, {Stamp(deleted)}");
                else if (original.EndsWith(".jar", StringComparison.OrdinalIgnoreCase) &&
                         DateTime.UtcNow - deleted < TimeSpan.FromDays(3))
                    Add(Level.Suspicious, "Корзина", $"недавно удалён jar: {original}, {Stamp(deleted)}");
            }
        }
    }

    private void CheckEventLog()
    {
        // Log-cleared events (ID 104) from the last 604,800,000 ms, which is 7 days. Each one is
        // Suspicious.
        var cleared = new EventLogQuery("System", PathType.LogName,
            "*[System[Provider[@Name='Microsoft-Windows-Eventlog'] and (EventID=104) and TimeCreated[timediff(@SystemTime) <= 604800000]]]");
        using (var reader = new EventLogReader(cleared))
        {
            EventRecord record;
            while ((record = reader.ReadEvent()) != null)
                using (record)
                    Add(Level.Suspicious, "Журналы Windows",
                        "журнал событий очищали " + (record.TimeCreated.HasValue ? record.TimeCreated.Value.ToString("dd.MM.yyyy HH:mm") : ""));
        }

        // Defender detection events from the last 30 days (2,592,000,000 ms), at most 400 of them.
        // Only detections whose file path ends in .jar, .exe or .dll are reported.
        var defender = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational", PathType.LogName,
            "*[System[(EventID=1116 or EventID=1117) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]");
        using (var reader = new EventLogReader(defender))
        {
            int read = 0;
            EventRecord record;
            while (read < 400 && (record = reader.ReadEvent()) != null)
                using (record)
                {
                    read++;
                    string text = record.FormatDescription() ?? "";
                    // The file path is taken from the text after "file:_" and ends at a line break
                    // or a semicolon. A threat name with a category prefix is added to the finding
                    // when there is one.
                    Match file = Regex.Match(text, @"file:_([^\r\n;]+)", RegexOptions.IgnoreCase);
                    Match threat = Regex.Match(text, @"(HackTool|Trojan|Backdoor|PUA|Program)[:/][^\s]+", RegexOptions.IgnoreCase);
                    if (file.Success && Regex.IsMatch(file.Groups[1].Value, @"\.(jar|exe|dll)$", RegexOptions.IgnoreCase))
                        Add(Level.Suspicious, "Журналы Windows",
                            "Защитник сработал на " + file.Groups[1].Value.Trim() + (threat.Success ? $" ({threat.Value})" : ""));
                }
        }
    }

    /// <summary>
    /// One stage for Run: the title sent to listeners, the progress percentage at its start and the
    /// check to call.
    /// </summary>
    private sealed class StepInfo
    {
        public string Title = "";
        public int Percent;
        public Action Check = () => { };
    }

    /// <summary>
    /// Facts collected about one jar and its nested jars: class counts, flags from entry names and
    /// constant pools, and points with their reasons.
    /// </summary>
    private sealed class JarFacts
    {
        public int Score;
        public int Classes;
        public int RandomClasses;
        public bool IsMod;
        public bool NetJavaS;
        public bool NetJavaF;
        public bool Axis;
        public bool Attack;
        public bool Swing;
        public bool Premain;
        public bool DdId;
        public bool NetJavaCore;
        public bool Rotate;
        public bool AttackPacket;
        public bool ReadsToken;
        public bool DefinesClasses;
        public bool Decrypts;
        public bool Instruments;
        public bool StartsPrograms;
        public bool NativeCalls;
        public bool UsesNetwork;
        public bool Robot;
        public bool GameLoader;
        public int GameClasses;
        public bool JavaRuntime;
        public bool ServerPlugin;
        public readonly List<string> Reasons = new();
        public readonly HashSet<string> Packages = new();
        public readonly HashSet<string> Words = new();
        public readonly HashSet<string> Stealer = new();

        /// <summary>
        /// A reason already recorded adds no more points. The same text from several entries or
        /// nested jars therefore counts only once.
        /// </summary>
        public void Point(int score, string reason)
        {
            if (Reasons.Contains(reason)) return;
            Score += score;
            Reasons.Add(reason);
        }
    }
}
