/*
 * Turns a scanner's results into a plain-text report, and supplies the WPF pieces that show them:
 * notifying view models for scan stages and findings, plus an animated pixel-art frog control.
 * Report.Build reads the Scanner's findings, counters and skipped list, writes summary lines, then
 * the findings grouped by level, then the skipped items. FindingVm.From parses each finding's
 * free-form text into a title, a path and a reason for display. FrogMark draws a fixed character
 * grid as rectangles and animates it with its own timers; the static Motion flag is shared by
 * every instance.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;

namespace BrivoLio
{
    internal static class Report
    {
        /// <summary>
        /// Levels other than Found and Suspicious, including Info, fall through to the lowercase
        /// default label.
        /// </summary>
        public static string LevelName(Level level)
        {
            switch (level)
            {
                case Level.Found: return "НАЙДЕНО";
                case Level.Suspicious: return "ПОДОЗРИТЕЛЬНО";
                default: return "инфо";
            }
        }

        /// <summary>
        /// Found outranks Suspicious, so a single Found entry decides the verdict whatever else is
        /// present; an empty list gives the "nothing found" text.
        /// </summary>
        public static string Verdict(List<Finding> findings)
        {
            if (findings.Any(f => f.Level == Level.Found)) return "Найдены признаки читов";
            if (findings.Any(f => f.Level == Level.Suspicious)) return "Есть подозрительное, нужно смотреть вручную";
            return "Признаков читов не найдено";
        }

        /// <summary>
        /// If the registry key is missing the result is just "Windows"; a missing value inside an
        /// existing key concatenates as an empty string rather than failing.
        /// </summary>
        private static string WindowsName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                return key == null ? "Windows" : key.GetValue("ProductName") + ", сборка " + key.GetValue("CurrentBuild");
        }

        /// <summary>
        /// Writes the summary lines first, then every finding in the fixed level order, then the
        /// distinct skipped items, then a closing disclaimer.
        /// </summary>
        public static string Build(Scanner scanner, TimeSpan took)
        {
            List<Finding> f = scanner.Findings;
            StringBuilder b = new StringBuilder();
            b.AppendLine("BrivoLio, отчёт " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            b.AppendLine("Итог: " + Verdict(f));
            b.AppendLine("Найдено: " + f.Count(x => x.Level == Level.Found) + ", подозрительно: " + f.Count(x => x.Level == Level.Suspicious));
            b.AppendLine("Права администратора: " + (Scanner.IsAdmin() ? "да" : "нет") + ", jar вскрыто: " + scanner.JarsScanned +
                         ", файлов просмотрено: " + scanner.FilesWalked + ", заняло " + (int)took.TotalSeconds + " с");
            // TickCount is a signed millisecond count that turns negative after about 24.9 days of
            // uptime; the uint cast reads it as unsigned, e.g. -1 becomes 4294967295 ms, so boot
            // time stays right up to about 49.7 days.
            b.AppendLine("Компьютер включён с: " + DateTime.Now.AddMilliseconds(-(uint)Environment.TickCount).ToString("dd.MM.yyyy HH:mm") + ", " + WindowsName());
            b.AppendLine();
            // Only these three levels are printed, so a finding with any other Level value is left
            // out of the report.
            foreach (Level level in new Level[] { Level.Found, Level.Suspicious, Level.Info })
            {
                foreach (Finding x in f.Where(x => x.Level == level))
                    b.AppendLine("[" + LevelName(level) + "] " + x.Section + ": " + x.Text);
            }
            if (!scanner.Skipped.IsEmpty)
            {
                b.AppendLine();
                b.AppendLine("Не удалось проверить:");
                // Distinct drops repeated entries, so an item skipped several times prints once.
                foreach (string s in scanner.Skipped.Distinct()) b.AppendLine("  " + s);
            }
            b.AppendLine();
            b.AppendLine("Отчёт показывает признаки, решение принимает модератор. Совпадение по имени ещё не доказательство, а пустой отчёт не гарантия: чит мог быть выгружен или стоять на другом компьютере.");
            return b.ToString();
        }
    }

    /// <summary>
    /// Only State and Time raise PropertyChanged; Title and Watch are plain members, so a bound
    /// view does not see later changes to them.
    /// </summary>
    internal sealed class StageVm : System.ComponentModel.INotifyPropertyChanged
    {
        private string state = "wait", time = "";
        public string Title { get; set; }
        public string State { get { return state; } set { state = value; Fire("State"); } }
        public string Time { get { return time; } set { time = value; Fire("Time"); } }
        public Stopwatch Watch;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Fire(string n) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
    }

    internal sealed class FindingVm : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Matches "name (path): reason", where the path starts with %USERPROFILE%\ or a drive
        /// letter; e.g. "x.jar (C:\mods\x.jar): in list" gives n "x.jar", p "C:\mods\x.jar", r "in
        /// list".
        /// </summary>
        private static readonly Regex NamePath = new Regex(@"^(?<n>[^()]+?) \((?<p>(?:%USERPROFILE%|[A-Za-z]:)\\.+?)\): (?<r>.+)$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches "path: reason" where the path has no further colon after the drive, so the lazy
        /// path stops at the first ": ".
        /// </summary>
        private static readonly Regex PathReason = new Regex(@"^(?<p>(?:%USERPROFILE%|[A-Za-z]:)\\[^:]+?): (?<r>.+)$", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Looser form: an optional "папка " or a short label of up to 40 non-colon characters
        /// before the path, with the path ending at ": ", ", " or end of text, so the reason may be
        /// empty.
        /// </summary>
        private static readonly Regex PathOnly = new Regex(@"^(?:папка |[^:]{0,40}: )?(?<p>(?:%USERPROFILE%|[A-Za-z]:)\\[^:,]+?)(?:: |, |$)(?<r>.*)$", RegexOptions.Compiled | RegexOptions.Singleline);

        private bool expanded;

        public Level Level { get; set; }
        /// <summary>
        /// Reverses the numeric Level around 2, e.g. a Level whose integer value is 0 gets Rank 2.
        /// </summary>
        public int Rank { get { return 2 - (int)Level; } }
        public int Order { get; set; }
        public System.Windows.Media.Brush Tint { get; set; }
        public string Section { get; set; }
        public string Title { get; set; }
        public string Reason { get; set; }
        public string Path { get; set; }
        public string Raw { get; set; }

        public bool Expanded
        {
            get { return expanded; }
            // Raises change events for the two derived properties, not for Expanded itself.
            set { expanded = value; Fire("DetailsVisibility"); Fire("ReasonHeight"); }
        }
        public Visibility DetailsVisibility { get { return expanded ? Visibility.Visible : Visibility.Collapsed; } }
        /// <summary>
        /// Raises no change event, so it reflects Path only at the time the binding reads it.
        /// </summary>
        public Visibility PathVisibility { get { return string.IsNullOrEmpty(Path) ? Visibility.Collapsed : Visibility.Visible; } }
        /// <summary>
        /// Collapsed rows keep the reason at 40 units; expanded rows lift the limit entirely.
        /// </summary>
        public double ReasonHeight { get { return expanded ? double.PositiveInfinity : 40; } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void Fire(string n) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }

        /// <summary>
        /// Tries the regexes from strictest to loosest and returns on the first match, falling back
        /// to splitting on the first ": ".
        /// </summary>
        public static FindingVm From(Finding f, int order, System.Windows.Media.Brush tint)
        {
            FindingVm vm = new FindingVm { Level = f.Level, Section = f.Section, Order = order, Tint = tint, Raw = f.Text };
            Match m = NamePath.Match(f.Text);
            if (m.Success) { vm.Title = m.Groups["n"].Value; vm.Path = m.Groups["p"].Value; vm.Reason = Upper(m.Groups["r"].Value); return vm; }
            m = PathReason.Match(f.Text);
            // PathOnly is only tried when PathReason fails, since its optional prefix would
            // otherwise swallow text PathReason splits more precisely.
            if (!m.Success) m = PathOnly.Match(f.Text);
            if (m.Success)
            {
                vm.Path = m.Groups["p"].Value.Trim();
                // Trailing backslashes are trimmed first so a folder path yields its folder name,
                // e.g. "C:\mods\" gives "mods" instead of an empty title.
                vm.Title = System.IO.Path.GetFileName(vm.Path.TrimEnd('\\'));
                string r = m.Groups["r"].Value.Trim();
                // An empty reason, as when PathOnly matches a bare path, is replaced by the
                // section name.
                vm.Reason = r.Length > 0 ? Upper(r) : Upper(f.Section);
                return vm;
            }
            int colon = f.Text.IndexOf(": ", StringComparison.Ordinal);
            // The colon must be past position 0 and before 60, so only a short leading label
            // counts as a title; otherwise the whole text becomes the title with no reason.
            if (colon > 0 && colon < 60) { vm.Title = Upper(f.Text.Substring(0, colon)); vm.Reason = Upper(f.Text.Substring(colon + 2)); }
            else { vm.Title = Upper(f.Text); vm.Reason = ""; }
            return vm;
        }
        /// <summary>
        /// Capitalises just the first character; an empty string is returned unchanged.
        /// </summary>
        private static string Upper(string s) { return s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1); }
    }

    internal sealed class FrogMark : Viewbox
    {
        // 'o' контур, 'd' тень, 'g' зелёный, 'l' блик, 'b' белизна, 'w' белок
        private static readonly string[] Grid = {
            "..oooo....oooo..",
            ".owwwwo..owwwwo.",
            ".owwwwoooowwwwo.",
            "olgggggggggggggo",
            "oggoggggggggoggo",
            "ogggoooooooogggo",
            "odggggbbbbggggdo",
            ".odggbbbbbbggdo.",
            "oddoggbbbbggoddo",
            "oooooooooooooooo"
        };
        /// <summary>
        /// Shared by every instance for the blink timings.
        /// </summary>
        private static readonly System.Random Rnd = new System.Random();
        /// <summary>
        /// Static, so it switches motion for all frogs at once; it is checked when an animation
        /// starts, not while one runs.
        /// </summary>
        public static bool Motion = true;
        /// <summary>
        /// Left unfrozen, unlike the grid brushes, because Alarm animates its colour; the 'w' cells
        /// share this brush.
        /// </summary>
        private readonly System.Windows.Media.SolidColorBrush white = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
        private readonly System.Windows.Media.SolidColorBrush pupil = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(11, 26, 13));
        private readonly System.Windows.Controls.Canvas canvas = new System.Windows.Controls.Canvas { Width = 16, Height = 10 };
        private readonly System.Windows.Controls.Canvas pupils = new System.Windows.Controls.Canvas();
        private readonly System.Windows.Controls.Canvas lids = new System.Windows.Controls.Canvas { Visibility = Visibility.Collapsed };
        private readonly System.Windows.Media.TranslateTransform lift = new System.Windows.Media.TranslateTransform();
        /// <summary>
        /// Centre (8,10) is the bottom middle of the 16x10 canvas, so breathing scales the body
        /// about its base.
        /// </summary>
        private readonly System.Windows.Media.ScaleTransform squash = new System.Windows.Media.ScaleTransform(1, 1, 8, 10);
        private readonly System.Windows.Threading.DispatcherTimer blink = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Frozen brushes are immutable and cheaper to render; they cannot be animated afterwards.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(string hex)
        {
            System.Windows.Media.SolidColorBrush b = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
        private static System.Windows.Shapes.Rectangle Px(System.Windows.Media.Brush b, double x, double y, double w, double h)
        {
            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = b };
            // Aliased edges keep each cell a sharp block when the Viewbox scales the 16x10 canvas
            // up.
            System.Windows.Media.RenderOptions.SetEdgeMode(r, System.Windows.Media.EdgeMode.Aliased);
            System.Windows.Controls.Canvas.SetLeft(r, x);
            System.Windows.Controls.Canvas.SetTop(r, y);
            return r;
        }
        public FrogMark()
        {
            Stretch = System.Windows.Media.Stretch.Uniform;
            Child = canvas;
            System.Windows.Media.TransformGroup g = new System.Windows.Media.TransformGroup();
            g.Children.Add(squash); g.Children.Add(lift);
            canvas.RenderTransform = g;
            Dictionary<char, System.Windows.Media.Brush> col = new Dictionary<char, System.Windows.Media.Brush>
            {
                { 'o', Frozen("#0b2410") }, { 'd', Frozen("#2c7a2a") }, { 'g', Frozen("#5cc94a") },
                { 'l', Frozen("#a6f04b") }, { 'b', Frozen("#cdf3a1") }, { 'w', white }
            };
            // Merges each run of equal characters in a row into one rectangle; in row 0 this gives
            // two cells, at x 2 and x 10, each 4 wide, and skips the dots. A character missing
            // from col would throw here.
            for (int y = 0; y < Grid.Length; y++)
            {
                int x = 0;
                while (x < Grid[y].Length)
                {
                    char c = Grid[y][x];
                    int run = 1;
                    while (x + run < Grid[y].Length && Grid[y][x + run] == c) run++;
                    if (c != '.') canvas.Children.Add(Px(col[c], x, y, run, 1));
                    x += run;
                }
            }
            // Two extra single cells at columns 2 and 13 of row 4, drawn over the grid.
            canvas.Children.Add(Px(Frozen("#8cff9db0"), 2, 4, 1, 1));
            canvas.Children.Add(Px(Frozen("#8cff9db0"), 13, 4, 1, 1));
            // Pupils sit in their own canvas so Look can move both through one TranslateTransform.
            pupils.Children.Add(Px(pupil, 3, 2, 2, 1));
            pupils.Children.Add(Px(pupil, 11, 2, 2, 1));
            pupils.RenderTransform = new System.Windows.Media.TranslateTransform();
            canvas.Children.Add(pupils);
            // Lids are green blocks over the eye area, hidden until Blink shows them briefly.
            lids.Children.Add(Px(col['g'], 2, 1, 4, 2));
            lids.Children.Add(Px(col['g'], 10, 1, 4, 2));
            canvas.Children.Add(lids);
            // The first wait is 1.5 to 3.5 s; each tick then picks 2.2 to 6.2 s. The timer keeps
            // running when Motion is off; Blink just returns.
            blink.Tick += delegate { Blink(); blink.Interval = TimeSpan.FromSeconds(2.2 + Rnd.NextDouble() * 4); };
            blink.Interval = TimeSpan.FromSeconds(1.5 + Rnd.NextDouble() * 2);
            blink.Start();
            Loaded += delegate
            {
                System.Windows.Window w = System.Windows.Window.GetWindow(this);
                if (w != null) w.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e) { Look(e.GetPosition(this)); };
                Breathe();
            };
        }
        /// <summary>
        /// Motion is checked only here, so turning it off later does not stop a breathing animation
        /// already started.
        /// </summary>
        private void Breathe()
        {
            if (!Motion) return;
            squash.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 1.022, TimeSpan.FromSeconds(1.3))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
              EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
            squash.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 0.978, TimeSpan.FromSeconds(1.3))
            { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
              EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut } });
        }
        /// <summary>
        /// Offsets are in grid cells: pupils move one cell sideways once the pointer is 40% of the
        /// width from centre, and one cell up once it is 40% of the height above a line at 20%
        /// height; e.g. width 100 and pointer x 95 give dx 45, so X is 1.
        /// </summary>
        private void Look(System.Windows.Point at)
        {
            double dx = at.X - ActualWidth / 2, dy = at.Y - ActualHeight * 0.2;
            System.Windows.Media.TranslateTransform t = (System.Windows.Media.TranslateTransform)pupils.RenderTransform;
            t.X = Math.Abs(dx) < ActualWidth * 0.4 ? 0 : Math.Sign(dx);
            t.Y = dy < -ActualHeight * 0.4 ? -1 : 0;
        }
        /// <summary>
        /// A one-shot 120 ms timer hides the lids again and stops itself.
        /// </summary>
        private void Blink()
        {
            if (!Motion) return;
            lids.Visibility = Visibility.Visible;
            System.Windows.Threading.DispatcherTimer off = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            off.Tick += delegate { lids.Visibility = Visibility.Collapsed; off.Stop(); };
            off.Start();
        }
        /// <summary>
        /// Fades the eye whites and pupils to the alarm colours or back over 500 ms; this runs even
        /// when Motion is off.
        /// </summary>
        public void Alarm(bool on)
        {
            white.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                new System.Windows.Media.Animation.ColorAnimation(on ? System.Windows.Media.Color.FromRgb(255, 190, 170) : System.Windows.Media.Colors.White, TimeSpan.FromMilliseconds(500)));
            pupil.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty,
                new System.Windows.Media.Animation.ColorAnimation(on ? System.Windows.Media.Color.FromRgb(190, 20, 16) : System.Windows.Media.Color.FromRgb(11, 26, 13), TimeSpan.FromMilliseconds(500)));
        }
        /// <summary>
        /// A hop: Y stays 0 until 120 ms, rises to -3.2 cells by 330 ms easing out, and lands back
        /// at 0 by 560 ms easing in.
        /// </summary>
        public void Catch()
        {
            if (!Motion) return;
            System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames a = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            a.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(120))));
            a.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(-3.2, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(330)),
                new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }));
            a.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(560)),
                new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }));
            lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, a);
        }
    }
}
