/*
 * Runs the main window of a scanner. It loads its layout from an embedded XAML resource and wires
 * named controls to handlers, a dark and a light colour theme, and decorative animations that the
 * motion switch can turn off. Begin starts a Scanner on a background thread. A 250 ms dispatcher
 * timer then calls Poll, which copies new findings into a sorted, filtered list and updates the
 * counters, status and progress bar. The worker passes progress and status to the UI through plain
 * fields and marshals stage changes with BeginInvoke. When the run ends, Finish builds the verdict
 * and the report actions. Shot drives the same window without user input and renders it to a PNG
 * file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;
using Orientation = System.Windows.Controls.Orientation;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using ListItem = System.Windows.Controls.ListBoxItem;
using MessageBox = System.Windows.MessageBox;

namespace BrivoLio
{
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// Options shared with each Scanner that Begin creates; the settings switches, the time
        /// slider and the folder picker all write into this one instance.
        /// </summary>
        readonly ScanOptions options;
        /// <summary>
        /// Root of the layout loaded from XAML; every Get lookup resolves names in its name scope.
        /// </summary>
        readonly Grid root;
        /// <summary>
        /// View models shown in the findings list; only the UI thread changes this collection, in
        /// Poll and Finish.
        /// </summary>
        readonly ObservableCollection<FindingVm> findings = new ObservableCollection<FindingVm>();
        readonly ObservableCollection<StageVm> stages = new ObservableCollection<StageVm>();
        /// <summary>
        /// Default view over findings, sorted by Rank then Order and filtered by Filter; the
        /// ListBox binds to this view, not to the raw collection.
        /// </summary>
        readonly ICollectionView view;
        /// <summary>
        /// Drives Poll four times a second while a scan runs; Begin starts it and Finish stops it.
        /// </summary>
        readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        /// <summary>
        /// Every FrogMark the window creates (logo, run marker and pond frog), so Alarm can be
        /// switched on all of them at once.
        /// </summary>
        readonly List<FrogMark> frogs = new List<FrogMark>();
        /// <summary>
        /// Brushes for the three finding levels, indexed by the level's numeric value; ApplyTheme
        /// changes their Color in place, so findings already on screen recolour on a theme switch.
        /// </summary>
        readonly SolidColorBrush[] levelBrushes = { new SolidColorBrush(), new SolidColorBrush(), new SolidColorBrush() };
        FrogMark frogRun;
        Scanner scanner;
        /// <summary>
        /// seen counts scanner findings already turned into view models and is also the Order of
        /// the next one; the other three are level counts that UpdateCounts recomputes.
        /// </summary>
        int seen, found, suspicious, info;
        /// <summary>
        /// running is true from Begin until Finish and blocks a second Begin; motion starts on and
        /// gates every animation built after it changes.
        /// </summary>
        bool running, motion = true;
        /// <summary>
        /// Fraction from 0 to 1, written by the scanner thread through the Progress callback and
        /// read by Poll on the UI thread.
        /// </summary>
        double progress;
        /// <summary>
        /// Full text report from the last finished scan; it stays null until Finish, so Copy does
        /// nothing before then.
        /// </summary>
        string report;
        /// <summary>
        /// Status line written by the scanner callback, the Stop button and Finish; Poll copies it
        /// into the StatusText control.
        /// </summary>
        string statusText = "";
        /// <summary>
        /// Measures the whole run from Begin, for the duration shown by Finish.
        /// </summary>
        Stopwatch total;
        /// <summary>
        /// Set by ApplyTheme; Backdrop reads it to pick the grid and glow alphas.
        /// </summary>
        bool light;

        // тема внешности
        static readonly string[] ThemeKeys = {
            "Bg", "Surface", "Hover", "Selected", "Line", "Line2", "Wash",
            "Text", "Muted", "Dim", "Accent", "AccentHi", "AccentLine", "OnAccent", "Danger", "Warn"
        };
        /// <summary>
        /// Each palette is parallel to ThemeKeys by index, so both must have the same length and
        /// order; ApplyTheme reads t[i] for every key and would throw on a shorter array.
        /// </summary>
        static readonly Dictionary<string, string[]> Themes = new Dictionary<string, string[]>
        {
            { "dark",  new[] { "#080b09", "#0f1511", "#151d18", "#1a2a16", "#13CDFFD7", "#21CDFFD7", "#0AFFFFFF",
                               "#e8f0ea", "#8a998e", "#56645a", "#a6f04b", "#bff972", "#4DA6F04B", "#0b1405", "#ff6161", "#ffcf5c" } },
            { "light", new[] { "#f2f6ef", "#ffffff", "#f3f7f0", "#e8f3df", "#1A18341C", "#2B18341C", "#0A18341C",
                               "#15201a", "#59685d", "#8d998f", "#3f9a14", "#4cb01a", "#4D3F9A14", "#ffffff", "#d93636", "#a86f00" } }
        };

        /// <summary>
        /// Native DWM call used only by RoundCorners.
        /// </summary>
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);

        /// <summary>
        /// Splits a packed 0xRRGGBB integer into bytes; each cast keeps the low eight bits, so
        /// C(0x12AB34) gives R 0x12, G 0xAB, B 0x34.
        /// </summary>
        static WpfColor C(int rgb)
        {
            return WpfColor.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        /// <summary>
        /// Looks a named element up in the loaded layout; a missing name gives null, while a wrong
        /// type throws InvalidCastException.
        /// </summary>
        T Get<T>(string name) where T : class
        {
            return (T)root.FindName(name);
        }

        /// <summary>
        /// Construction order matters: the theme must exist before the XAML loads, and root must be
        /// set before any Get call. Frogs, backdrop, hero, pond, handlers, flies and options all
        /// look up named elements in root.
        /// </summary>
        public MainWindow(List<string> extraDirs)
        {
            options = new ScanOptions { ExtraDirs = extraDirs };

            Title = "BrivoLio";
            Width = 1180; Height = 760; MinWidth = 1000; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Replaces the system title bar with a custom one: the top 66 px act as the caption,
            // and resizing uses a 6 px border.
            System.Windows.Shell.WindowChrome.SetWindowChrome(this, new System.Windows.Shell.WindowChrome
            {
                CaptionHeight = 66, ResizeBorderThickness = new Thickness(6),
                GlassFrameThickness = new Thickness(1), CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false
            });

            // Runs while root is still null, so ApplyTheme only fills application resources here;
            // Backdrop is called separately further down.
            ApplyTheme("dark");

            // XAML не собирается в exe: так в файле для разработки и в сборке один и тот же код
            try
            {
                // The layout is read from the embedded resource Ui.xaml; if loading fails,
                // Program.Fail reports the exception and it is rethrown, so no half-built window
                // is shown.
                using (var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Ui.xaml"))
                    root = (Grid)XamlReader.Load(stream);
            }
            catch (Exception ex)
            {
                Program.Fail("Не удалось собрать окно:\n" + ex);
                throw;
            }

            Content = root;
            // A missing or unreadable icon resource is ignored and the window keeps the default
            // icon.
            try { Icon = BitmapFrame.Create(typeof(MainWindow).Assembly.GetManifestResourceStream("frog.ico")); }
            catch (Exception) { }

            // The sort keys apply to every item; Filter is evaluated again on each Refresh and for
            // each added item.
            view = CollectionViewSource.GetDefaultView(findings);
            view.SortDescriptions.Add(new SortDescription("Rank", ListSortDirection.Ascending));
            view.SortDescriptions.Add(new SortDescription("Order", ListSortDirection.Ascending));
            view.Filter = Filter;
            Get<ListBox>("FindingList").ItemsSource = view;
            Get<ItemsControl>("StageList").ItemsSource = stages;

            // FrogLogo's frog is only needed in the frogs list; the FrogRun frog is also kept so
            // Poll can make it react to new findings.
            Frog("FrogLogo");
            frogRun = Frog("FrogRun");

            Backdrop();
            BuildHero();
            BuildPond();
            WireUp();
            SpawnFlies();
            BuildOptions();

            // A maximized window with a custom chrome extends past the screen edge, so a 7 px
            // margin keeps the content visible; the margin goes back to zero when the window is
            // restored.
            StateChanged += delegate
            {
                root.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
            };

            // The window handle exists only from SourceInitialized on, so corner rounding cannot
            // happen earlier.
            SourceInitialized += delegate { RoundCorners(); };
            poll.Tick += delegate { Poll(); };

            Loaded += delegate { Activate(); };
        }

        FrogMark Frog(string host)
        {
            var frog = new FrogMark();
            frogs.Add(frog);
            Get<ContentControl>(host).Content = frog;
            return frog;
        }

        // скругляем углы на Windows 11; на Windows 10 вызов тихо не даёт эффекта
        void RoundCorners()
        {
            try
            {
                int pref = 2; // DWMWCP_ROUND
                // Any failure of the native call, including a missing export, is swallowed, so the
                // window simply keeps square corners.
                DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref pref, 4);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Creates a frozen brush for every theme key and replaces it in the application resources,
        /// registers the three fonts, and recolours the level brushes in place. Backdrop is rebuilt
        /// only once root exists, because it looks up named rectangles.
        /// </summary>
        void ApplyTheme(string name)
        {
            string[] t = Themes[name];
            ResourceDictionary res = System.Windows.Application.Current.Resources;
            for (int i = 0; i < ThemeKeys.Length; i++)
            {
                // Each palette entry is parsed with the standard colour converter, which also
                // accepts the eight-digit form with alpha first.
                var brush = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(t[i]));
                brush.Freeze();
                res[ThemeKeys[i]] = brush;
            }

            res["Pixel"] = Fonts_.Pixel;
            res["Body"] = Fonts_.Body;
            res["BodySemi"] = Fonts_.Semi;

            Background = (Brush)res["Bg"];
            // Level 0 gets Muted, level 1 Warn and level 2 Danger.
            levelBrushes[0].Color = ((SolidColorBrush)res["Muted"]).Color;
            levelBrushes[1].Color = ((SolidColorBrush)res["Warn"]).Color;
            levelBrushes[2].Color = ((SolidColorBrush)res["Danger"]).Color;
            light = name == "light";
            if (root != null) Backdrop();
        }

        /// <summary>
        /// Paints the tiled grid and the top glow from the current Accent colour and the light
        /// flag, so it must run again after each theme change.
        /// </summary>
        void Backdrop()
        {
            WpfColor a = ((SolidColorBrush)System.Windows.Application.Current.Resources["Accent"]).Color;

            // сетка: крестики квадратной сеткой, а не ромбами
            var dot = new SolidColorBrush(WpfColor.FromArgb((byte)(light ? 16 : 11), a.R, a.G, a.B));
            // One 32×32 tile holds a 1 px line along its top and one down its left side; tiling it
            // in absolute units draws a square grid with 32 px cells.
            var tile = new DrawingBrush(new GeometryDrawing(dot, null,
                Geometry.Combine(new RectangleGeometry(new Rect(0, 0, 32, 1)),
                    new RectangleGeometry(new Rect(0, 0, 1, 32)), GeometryCombineMode.Union, null)))
            {
                TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 32, 32),
                ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 32, 32),
                ViewboxUnits = BrushMappingMode.Absolute
            };
            Rectangle grid = Get<Rectangle>("GridLines");
            grid.Fill = tile;
            // As an opacity mask, this gradient keeps the grid fully visible near the top centre
            // and fades it out toward the edges and the bottom.
            var fade = new RadialGradientBrush
            {
                Center = new Point(0.5, 0), GradientOrigin = new Point(0.5, 0),
                RadiusX = 0.9, RadiusY = 0.75
            };
            fade.GradientStops.Add(new GradientStop(WpfColors.Black, 0.3));
            fade.GradientStops.Add(new GradientStop(WpfColors.Transparent, 1));
            grid.OpacityMask = fade;

            var glow = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.35), GradientOrigin = new Point(0.5, 0.35),
                RadiusX = 0.42, RadiusY = 0.62
            };
            // The glow alpha is 22 in the light theme and 40 in the dark one.
            glow.GradientStops.Add(new GradientStop(WpfColor.FromArgb((byte)(light ? 22 : 40), 98, 214, 64), 0));
            glow.GradientStops.Add(new GradientStop(WpfColors.Transparent, 1));
            Get<Rectangle>("TopGlow").Fill = glow;
        }

        // пиксельные мушки: поднимаются снизу вверх, покачиваются и мерцают
        readonly List<Fly> flies = new List<Fly>();
        /// <summary>
        /// One Random is shared by SpawnFlies and ResetFly, so new flies do not come out with
        /// repeated values.
        /// </summary>
        readonly Random rnd = new Random();
        class Fly
        {
            /// <summary>
            /// R is the square on the canvas and S its side in pixels. X and Y give its base
            /// position, and Vy is the upward speed. Ph is a phase that Tw advances each frame; it
            /// drives both the sideways sway of width Amp and the flicker.
            /// </summary>
            public Rectangle R; public double X, Y, Vy, Ph, Amp, Tw; public int S;
        }

        /// <summary>
        /// Creates 40 flies at random heights and moves them on a render-priority timer of about 30
        /// frames per second. A fly that rises past the top is recycled below the bottom edge.
        /// </summary>
        void SpawnFlies()
        {
            Canvas host = Get<Canvas>("Flies");
            for (int i = 0; i < 40; i++)
            {
                // Sizes 2 and 4 each have a 1-in-4 chance and size 3 a 2-in-4 chance.
                var f = new Fly { S = new[] { 2, 3, 3, 4 }[rnd.Next(4)] };
                ResetFly(f, true);
                // The Accent brush is read once, when the fly is created.
                f.R = new Rectangle { Width = f.S, Height = f.S, Fill = System.Windows.Application.Current.Resources["Accent"] as Brush };
                RenderOptions.SetEdgeMode(f.R, EdgeMode.Aliased);
                host.Children.Add(f.R);
                flies.Add(f);
            }

            var tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
            tick.Tick += delegate
            {
                // Frames are skipped while motion is off or the window is minimized, so flies
                // freeze in place instead of jumping ahead later.
                if (!motion || WindowState == WindowState.Minimized) return;
                foreach (Fly f in flies)
                {
                    // With Vy between 0.12 and 0.44, a fly rises 0.24 to 0.88 px per tick.
                    f.Y -= f.Vy * 2;
                    f.Ph += 0.024 * f.Tw;
                    if (f.Y < -12) ResetFly(f, false);
                    // Positions are rounded to whole pixels and edges are aliased, so the squares
                    // stay sharp.
                    Canvas.SetLeft(f.R, Math.Round(f.X + Math.Sin(f.Ph) * f.Amp));
                    Canvas.SetTop(f.R, Math.Round(f.Y));
                    // The flicker runs 2.7 times faster than the sway; opacity stays between 0.15
                    // and 0.75.
                    f.R.Opacity = (0.2 + 0.8 * (0.5 + 0.5 * Math.Sin(f.Ph * 2.7))) * 0.75;
                }
            };
            tick.Start();
        }

        /// <summary>
        /// Gives a fly a new position, speed, phase, sway and flicker rate. anywhere places it at a
        /// random height; otherwise it starts 10 px below the bottom so it rises into view.
        /// </summary>
        void ResetFly(Fly f, bool anywhere)
        {
            // The 900×600 floor covers the first call, made before layout, when ActualWidth and
            // ActualHeight are still 0.
            double w = Math.Max(ActualWidth, 900), h = Math.Max(ActualHeight, 600);
            f.X = rnd.NextDouble() * w;
            // Example: with h = 760, a recycled fly starts at Y = 770.
            f.Y = anywhere ? rnd.NextDouble() * h : h + 10;
            f.Vy = 0.12 + rnd.NextDouble() * 0.32;
            f.Ph = rnd.NextDouble() * 6.28;
            f.Amp = 8 + rnd.NextDouble() * 18;
            f.Tw = 0.6 + rnd.NextDouble() * 1.4;
        }

        // заголовок: буквы падают сверху с отскоком и подпрыгивают под мышью
        void BuildHero()
        {
            // Builds the title one letter at a time, each letter a Grid of two stacked copies. The
            // motion flag is read only here, so switching motion off later does not stop
            // animations already created.
            StackPanel host = Get<StackPanel>("HeroTitle");
            var fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(0, 1)
            };
            fill.GradientStops.Add(new GradientStop((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#e2ffb0"), 0));
            fill.GradientStops.Add(new GradientStop((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#a6f04b"), 0.48));
            fill.GradientStops.Add(new GradientStop((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#5cc94a"), 1));

            const string word = "BrivoLio";
            for (int i = 0; i < word.Length; i++)
            {
                var pair = new Grid();
                // The dark copy sits 5 px lower and is drawn first, so it shows as a drop shadow
                // under the gradient letter.
                pair.Children.Add(new TextBlock
                {
                    Text = word[i].ToString(), FontFamily = Fonts_.Pixel, FontSize = 60,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString("#173d12")),
                    Margin = new Thickness(0, 5, 0, 0)
                });
                pair.Children.Add(new TextBlock
                {
                    Text = word[i].ToString(), FontFamily = Fonts_.Pixel, FontSize = 60,
                    FontWeight = FontWeights.Bold, Foreground = fill
                });
                var t = new TranslateTransform();
                pair.RenderTransform = t;
                host.Children.Add(pair);

                if (motion)
                {
                    // Letters start one after another, 55 ms apart: the first at 150 ms and the
                    // eighth at 535 ms.
                    TimeSpan begin = TimeSpan.FromMilliseconds(150 + i * 55);
                    pair.Opacity = 0;
                    pair.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)) { BeginTime = begin });
                    t.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(-70, 0, TimeSpan.FromMilliseconds(800))
                        { BeginTime = begin, EasingFunction = new BackEase { Amplitude = 0.55, EasingMode = EasingMode.EaseOut } });

                    // Each hover restarts the Y animation from 0, replacing the drop-in animation
                    // if it is still running.
                    pair.MouseEnter += delegate
                    {
                        // буква чуть приподнимается и возвращается на место
                        t.BeginAnimation(TranslateTransform.YProperty,
                            new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(140))
                            { AutoReverse = true, EasingFunction = new QuadraticEase() });
                    };
                }
            }

            // The subtitle, cards and action row fade up after the letters, starting at 550, 680
            // and 810 ms.
            int step = 0;
            foreach (string name in new[] { "HeroSub", "HeroCards", "HeroActions" })
            {
                FrameworkElement el = Get<FrameworkElement>(name);
                var t = new TranslateTransform();
                el.RenderTransform = t;
                if (motion)
                {
                    TimeSpan begin = TimeSpan.FromMilliseconds(550 + step++ * 130);
                    el.Opacity = 0;
                    el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(600)) { BeginTime = begin });
                    t.BeginAnimation(TranslateTransform.YProperty,
                        new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(700))
                        { BeginTime = begin, EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                }
            }
        }

        // водоём: круги на воде, кувшинка и лягушка, в которую можно ткнуть
        void BuildPond()
        {
            // Adds three ripple rings, a lily pad and a clickable frog to the pond grid, in that
            // order, so the frog is drawn on top.
            Grid pond = Get<Grid>("PondHero");
            WpfColor a = ((SolidColorBrush)System.Windows.Application.Current.Resources["Accent"]).Color;
            for (int i = 0; i < 3; i++)
            {
                var scale = new ScaleTransform(0.4, 0.4);
                var ring = new Ellipse
                {
                    Height = 86, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 34),
                    Stroke = new SolidColorBrush(WpfColor.FromArgb(70, a.R, a.G, a.B)),
                    StrokeThickness = 2, Opacity = 0, RenderTransform = scale,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                pond.Children.Add(ring);
                // With motion off, the rings are still added but stay at opacity 0.
                if (!motion) continue;

                // The rings start at 0, 2 and 4 s in a 6 s cycle, so one ring is always at a
                // different stage. Each one fades in within 0.9 s, fades out by 6 s and grows from
                // 40% to full width.
                TimeSpan begin = TimeSpan.FromSeconds(i * 2);
                ring.BeginAnimation(OpacityProperty, new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever,
                    KeyFrames = {
                        new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                        new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.9))),
                        new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(6)))
                    }
                });
                var grow = new DoubleAnimation(0.4, 1, TimeSpan.FromSeconds(6)) { BeginTime = begin, RepeatBehavior = RepeatBehavior.Forever };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            }

            Viewbox lily = Lily();
            lily.VerticalAlignment = VerticalAlignment.Bottom;
            lily.Margin = new Thickness(36, 0, 36, 44);
            pond.Children.Add(lily);

            var frog = new FrogMark
            {
                Width = 208, Height = 130, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 82), Cursor = Cursors.Hand
            };
            frogs.Add(frog);
            // A click anywhere on the pond frog calls Catch.
            frog.MouseDown += delegate { frog.Catch(); };
            pond.Children.Add(frog);

            // Motion off leaves the lily still.
            if (!motion) return;
            var bob = new TranslateTransform();
            lily.RenderTransform = bob;
            bob.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(0, 5, TimeSpan.FromSeconds(2.5))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
        }

        // кувшинка, нарисованная в палитре лягушек
        static Viewbox Lily()
        {
            // Draws the lily pad as a 30×8 grid of one-pixel squares inside a Viewbox that scales
            // it to the available width.
            var box = new Canvas { Width = 30, Height = 8 };
            Func<string, Brush> Brush = hex => new SolidColorBrush((WpfColor)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            Brush dark = Brush("#0c3317"), mid = Brush("#1f6b2f"), green = Brush("#2e8c3c"), light = Brush("#45ad52");
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 30; x++)
                {
                    // dx and dy place each cell centre inside an ellipse of radius 1; d above 1
                    // means the cell is outside the pad.
                    double dx = (x + 0.5 - 15) / 15, dy = (y + 0.5 - 4) / 4;
                    double d = dx * dx + dy * dy;
                    // Removes a wedge from the upper right. For y = 0 the limit is 9.8, so x from
                    // 16 to 24 is cut; for y = 3 the limit is 3.2, so only x from 16 to 18 is cut.
                    bool cut = y < 4 && x > 15 && x - 15 < (4 - y) * 2.2 + 1;
                    if (d > 1 || cut) continue;
                    // Cells near the rim (d above 0.72) are dark on the lower half and mid-green
                    // on the upper half. Inner cells are light in the top two rows and green
                    // everywhere else.
                    Brush c = d > 0.72 ? (y >= 4 ? dark : mid) : (y < 2 ? light : green);
                    // Each square is slightly larger than 1, so neighbouring squares overlap and
                    // no gaps appear when the Viewbox scales them.
                    var px = new Rectangle { Width = 1.02, Height = 1.02, Fill = c };
                    RenderOptions.SetEdgeMode(px, EdgeMode.Aliased);
                    Canvas.SetLeft(px, x);
                    Canvas.SetTop(px, y);
                    box.Children.Add(px);
                }
            }
            return new Viewbox { Child = box, Stretch = Stretch.Uniform };
        }

        /// <summary>
        /// Connects every named control to its handler. It runs once, from the constructor.
        /// </summary>
        void WireUp()
        {
            Get<Button>("MinBtn").Click += (s, e) => WindowState = WindowState.Minimized;
            Get<Button>("MaxBtn").Click += (s, e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            Get<Button>("CloseBtn").Click += (s, e) => Close();

            Get<Button>("StartBtn").Click += (s, e) => Begin();
            Get<Button>("AgainBtn").Click += (s, e) => Begin();
            Get<Button>("StopBtn").Click += delegate
            {
                // Cancel only asks the scanner to stop; the run still ends through Finish. The new
                // status text appears at the next Poll.
                if (scanner != null) { scanner.Cancel = true; Get<Button>("StopBtn").IsEnabled = false; statusText = "Останавливаю…"; }
            };

            Get<Button>("CopyBtn").Click += delegate { if (report != null) Clipboard.SetText(report); };
            Get<Button>("SaveBtn").Click += delegate { SaveAs(); };
            Get<Button>("AddFolderBtn").Click += delegate { AddFolder(); };

            // When not elevated, the admin button relaunches this executable with the runas verb
            // and closes this window. If the relaunch throws, for example because elevation is
            // refused, the current window stays open.
            Button admin = Get<Button>("AdminBtn");
            bool isAdmin = Scanner.IsAdmin();
            Get<TextBlock>("AdminText").Text = isAdmin
                ? "Запущено с правами администратора"
                : "Запусти Minecraft заранее. Без прав админа не проверятся Prefetch и BAM.";
            admin.Visibility = isAdmin ? Visibility.Collapsed : Visibility.Visible;
            admin.Click += delegate
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName)
                    { UseShellExecute = true, Verb = "runas" });
                    Close();
                }
                catch (System.ComponentModel.Win32Exception) { }
            };

            // The Check tab shows the run page once any scan has started, and the start page
            // before that.
            Get<RadioButton>("NavCheck").Checked += delegate { ShowPage(running || scanner != null ? "PageRun" : "PageStart"); };
            Get<RadioButton>("NavSettings").Checked += delegate { ShowPage("PageSettings"); };
            Get<RadioButton>("NavAbout").Checked += delegate { ShowPage("PageAbout"); };

            ToggleButton theme = Get<ToggleButton>("ThemeSw");
            theme.Checked += delegate { ApplyTheme("light"); };
            theme.Unchecked += delegate { ApplyTheme("dark"); };

            // The switch writes both this window's flag and the shared FrogMark flag.
            CheckBox motionBox = Get<CheckBox>("MotionBox");
            motionBox.Checked += delegate { motion = FrogMark.Motion = true; };
            motionBox.Unchecked += delegate { motion = FrogMark.Motion = false; };

            // The slider is set to the current DiskSeconds before its handler is attached, so that
            // first assignment does not write back.
            Slider slider = Get<Slider>("LimitSlider");
            slider.Value = options.DiskSeconds;
            Get<TextBlock>("LimitText").Text = options.DiskSeconds + " с";
            slider.ValueChanged += delegate
            {
                options.DiskSeconds = (int)slider.Value;
                Get<TextBlock>("LimitText").Text = options.DiskSeconds + " с";
            };

            // фильтры на плитках: нажал — фильтр, нажал ещё раз — снял
            foreach (string name in new[] { "TileFound", "TileSusp", "TileInfo" })
            {
                // The loop variable is copied so each handler keeps its own tile name.
                string tile = name;
                // Tiles act as one exclusive filter: a click unchecks the other two, and clicking
                // the checked tile again unchecks it, which removes the level filter.
                Get<ToggleButton>(tile).Click += delegate
                {
                    foreach (string other in new[] { "TileFound", "TileSusp", "TileInfo" })
                        if (other != tile) Get<ToggleButton>(other).IsChecked = false;
                    Refilter();
                };
            }

            // Each keystroke toggles the placeholder and reapplies the filter.
            TextBox search = Get<TextBox>("SearchBox");
            search.TextChanged += delegate { Get<TextBlock>("SearchHint").Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Refilter(); };

            ListBox list = Get<ListBox>("FindingList");
            // Registered with handledEventsToo, so the click still arrives when the ListBoxItem
            // has already marked the event handled.
            list.AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(OnListClick), true);
            // Clicks from buttons inside finding cards bubble up to the list and are handled in
            // one place.
            list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnCardButton));
        }

        /// <summary>
        /// Each card button carries its FindingVm in Tag and is recognised by its caption. The
        /// copy-path caption copies the path; any other button opens Explorer with the file
        /// selected. Environment variables in the path are expanded first, and a failure to start
        /// Explorer is ignored.
        /// </summary>
        void OnCardButton(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;
            var finding = button == null ? null : button.Tag as FindingVm;
            if (finding == null) return;
            e.Handled = true;
            string path = Environment.ExpandEnvironmentVariables(finding.Path);
            if ((string)button.Content == "Копировать путь") Clipboard.SetText(path);
            else
            {
                // The path is wrapped in quotes so that spaces in it stay part of the /select
                // argument.
                try { Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                catch (Exception) { }
            }
        }

        // клик по строке раскрывает длинную причину; кнопки внутри строки работают сами
        void OnListClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element. The walk stops at the first Button, so card
            // buttons keep their own behaviour, or at the ListBoxItem whose DataContext is a
            // finding, whose Expanded flag it toggles.
            DependencyObject dep = e.OriginalSource as DependencyObject;
            while (dep != null)
            {
                if (dep is Button) return;
                var fe = dep as FrameworkElement;
                if (fe != null && fe.DataContext is FindingVm && dep is ListItem)
                {
                    var finding = (FindingVm)fe.DataContext;
                    finding.Expanded = !finding.Expanded;
                    return;
                }
                // VisualTreeHelper.GetParent throws for elements that are not visuals, such as
                // text runs, so those go through the logical tree instead.
                dep = dep is System.Windows.Media.Visual || dep is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(dep)
                    : LogicalTreeHelper.GetParent(dep);
            }
        }

        void BuildOptions()
        {
            UniformGrid host = Get<UniformGrid>("OptionList");
            Option(host, "Память Minecraft", "Следы легиток и инжектов в запущенной Java",
                () => options.Memory, v => options.Memory = v);
            Option(host, "Файлы на дисках", "Обход по списку имён и размеров, вскрытие jar",
                () => options.Disks, v => options.Disks = v);
            Option(host, "История и следы", "Запуски, открывавшиеся папки, корзина, журналы",
                () => options.History, v => options.History = v);
            Option(host, "Флешки", "История USB-накопителей и подключённые сейчас",
                () => options.Usb, v => options.Usb = v);
            Option(host, "Сайты читов", "Кэш DNS: обращался ли компьютер к сайтам клиентов",
                () => options.Dns, v => options.Dns = v);
            Option(host, "Слабые совпадения", "Общие слова из списка: bot, auto, player",
                () => options.Weak, v => options.Weak = v);
        }

        /// <summary>
        /// Adds one switch whose title and hint come from the shared styles in root. get supplies
        /// the starting state, and set is called on every later toggle.
        /// </summary>
        void Option(UniformGrid host, string title, string hint, Func<bool> get, Action<bool> set)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = title, Style = (Style)root.Resources["H2"] });
            panel.Children.Add(new TextBlock { Text = hint, Style = (Style)root.Resources["MutedText"], FontSize = 12.5 });
            // IsChecked is assigned in the initializer, before the handlers are attached, so
            // building the switch does not call set.
            var box = new CheckBox
            {
                Style = (Style)root.Resources["Switch"], Content = panel, IsChecked = get(),
                Margin = new Thickness(0, 10, 14, 10)
            };
            box.Checked += delegate { set(true); };
            box.Unchecked += delegate { set(false); };
            host.Children.Add(box);
        }

        /// <summary>
        /// Shows exactly one of the four pages and hides the others; with motion on, the page that
        /// appears fades in over 160 ms.
        /// </summary>
        void ShowPage(string name)
        {
            foreach (string page in new[] { "PageStart", "PageRun", "PageSettings", "PageAbout" })
            {
                FrameworkElement e = Get<FrameworkElement>(page);
                bool on = page == name;
                e.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (on && motion)
                    e.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            }
        }

        void AddFolder()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Папка, где лежит Minecraft" })
            {
                // A cancelled dialog, or a folder already in the list, changes nothing; the check
                // compares the exact path string.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK && !options.ExtraDirs.Contains(dialog.SelectedPath))
                {
                    options.ExtraDirs.Add(dialog.SelectedPath);
                    // The label lists every extra folder, one per line, each passed through
                    // Scanner.Mask.
                    Get<TextBlock>("FolderText").Text = string.Join("\n", options.ExtraDirs.Select(Scanner.Mask));
                }
            }
        }

        void SaveAs()
        {
            var dialog = new SaveFileDialog { FileName = "BrivoLio.txt", Filter = "Текст|*.txt" };
            // The report is written as UTF-8 with a byte order mark.
            if (dialog.ShowDialog(this) == true)
                File.WriteAllText(dialog.FileName, report, new System.Text.UTF8Encoding(true));
        }

        /// <summary>
        /// Resets all per-run state and creates a fresh Scanner with one stage row per stage name.
        /// It then switches to the run page and starts the worker thread and the poll timer. A call
        /// during a run returns at once.
        /// </summary>
        public void Begin()
        {
            if (running) return;
            running = true;
            findings.Clear();
            stages.Clear();
            seen = found = suspicious = info = 0;
            progress = 0;
            report = null;
            total = Stopwatch.StartNew();
            statusText = "Подготовка";
            // Switches every frog back to its calm state.
            foreach (FrogMark f in frogs) f.Alarm(false);

            scanner = new Scanner(options);
            foreach (string name in scanner.StageNames) stages.Add(new StageVm { Title = name });
            // Called on the scanner thread: the status and progress are only stored here and reach
            // the screen at the next Poll.
            scanner.Progress = (text, percent) => { statusText = Scanner.Mask(text); progress = percent / 100.0; };
            // Stage changes must touch the observable collection, so they are sent to the UI
            // thread.
            scanner.StageChanged = name => Dispatcher.BeginInvoke(new Action(() => StageTo(name)));

            Get<TextBlock>("VerdictText").Text = "Идёт проверка";
            Get<TextBlock>("VerdictText").ClearValue(TextBlock.ForegroundProperty);
            Get<Button>("StopBtn").Visibility = Visibility.Visible;
            Get<Button>("StopBtn").IsEnabled = true;
            foreach (string name in new[] { "CopyBtn", "SaveBtn", "AgainBtn" })
                Get<Button>(name).Visibility = Visibility.Collapsed;
            Get<TextBlock>("EmptyText").Text = "Пока ничего не найдено. Находки появятся здесь сразу.";

            Get<RadioButton>("NavCheck").IsChecked = true;
            ShowPage("PageRun");
            UpdateCounts();
            Rings(true);
            poll.Start();

            // The worker runs the scan, builds the report with its own elapsed time and, unless
            // this is a fixture run, saves a copy to the desktop. It then hands both results to
            // Finish on the UI thread. It is a background thread, so it does not keep the process
            // alive.
            new Thread(() =>
            {
                var timer = Stopwatch.StartNew();
                scanner.Run();
                string text = Report.Build(scanner, timer.Elapsed);
                string path = options.AutoSave && !options.Fixture ? SaveToDesktop(text) : null;
                Dispatcher.BeginInvoke(new Action(() => Finish(text, path)));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Marks the named stage as running, and finishes any earlier stage still marked running.
        /// The loop stops at the match, so later stages are left unchanged; a name not in the list
        /// only finishes the running stages.
        /// </summary>
        void StageTo(string name)
        {
            foreach (StageVm st in stages)
            {
                if (st.Title == name)
                {
                    st.State = "run"; st.Watch = Stopwatch.StartNew(); break;
                }
                if (st.State == "run") Done(st);
            }
        }

        static void Done(StageVm st)
        {
            st.State = "done";
            if (st.Watch == null) return;
            double s = st.Watch.Elapsed.TotalSeconds;
            // Under 1 s shows nothing, 42 s shows "42 с", and 75 s shows "1 мин 15 с".
            st.Time = s < 1 ? "" : s < 60 ? (int)s + " с" : (int)(s / 60) + " мин " + (int)(s % 60) + " с";
        }

        /// <summary>
        /// Adds every scanner finding past index seen as a view model, so each finding is added
        /// once and its index becomes its Order. It then plays the alarm and the catch animation,
        /// and refreshes the counters, status, percentage and progress bar.
        /// </summary>
        void Poll()
        {
            if (scanner == null) return;
            List<Finding> snapshot = scanner.Findings;
            int newFound = 0;
            while (seen < snapshot.Count)
            {
                Finding f = snapshot[seen];
                findings.Add(FindingVm.From(f, seen, Brush(f.Level)));
                if (f.Level == Level.Found) newFound++;
                seen++;
            }

            if (newFound > 0)
            {
                // found still holds the count from the previous UpdateCounts, so the alarm starts
                // only with the first Found finding; Catch plays on every poll that brings new
                // ones.
                if (found == 0) foreach (FrogMark f in frogs) f.Alarm(true);
                frogRun.Catch();
            }

            UpdateCounts();
            Get<TextBlock>("StatusText").Text = statusText;
            // After Finish the percentage is blank even though progress is 1.
            Get<TextBlock>("PercentText").Text = running ? (int)(progress * 100) + "%" : "";
            FrameworkElement fill = Get<FrameworkElement>("BarFill");
            var parent = fill.Parent as FrameworkElement;
            double width = parent != null ? parent.ActualWidth : 0;
            // The width goes to the parent width times progress, with at least 1%. For a 600 px
            // track and progress 0.46 that is 276 px, and 6 px at the very start.
            if (motion)
                fill.BeginAnimation(WidthProperty, new DoubleAnimation(width * Math.Max(0.01, progress), TimeSpan.FromMilliseconds(280)));
            else
            {
                // Motion off clears any running width animation first, because an active animation
                // would override a local value.
                fill.BeginAnimation(WidthProperty, null);
                fill.Width = width * progress;
            }
        }

        /// <summary>
        /// Casts the level to int and uses it as the index into levelBrushes.
        /// </summary>
        Brush Brush(Level l) { return levelBrushes[(int)l]; }

        void UpdateCounts()
        {
            // Counts cover every finding, whatever the filter; the empty state below uses the
            // filtered view instead.
            found = findings.Count(f => f.Level == Level.Found);
            suspicious = findings.Count(f => f.Level == Level.Suspicious);
            info = findings.Count(f => f.Level == Level.Info);
            Get<TextBlock>("NumFound").Text = found.ToString();
            Get<TextBlock>("NumSusp").Text = suspicious.ToString();
            Get<TextBlock>("NumInfo").Text = info.ToString();
            UpdateEmpty();
        }

        void UpdateEmpty()
        {
            // The view is empty when the filter hides everything, so the empty message also
            // appears for a search with no matches.
            bool empty = view.IsEmpty;
            Get<FrameworkElement>("EmptyState").Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the tile toggles and the search box on every call. A checked tile keeps only its
        /// level, and the search text must then occur in Raw or in Section, ignoring case.
        /// </summary>
        bool Filter(object o)
        {
            var vm = (FindingVm)o;
            if (Get<ToggleButton>("TileFound").IsChecked == true && vm.Level != Level.Found) return false;
            if (Get<ToggleButton>("TileSusp").IsChecked == true && vm.Level != Level.Suspicious) return false;
            if (Get<ToggleButton>("TileInfo").IsChecked == true && vm.Level != Level.Info) return false;
            string q = Get<TextBox>("SearchBox").Text;
            return q.Length == 0 || vm.Raw.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || vm.Section.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Refresh runs Filter again on every item; the empty state must then be recomputed from
        /// the new view.
        /// </summary>
        void Refilter()
        {
            view.Refresh();
            UpdateEmpty();
        }

        // идут кольца у маркера
        void Rings(bool on)
        {
            // Pulses the two marker rings, the second one 900 ms behind the first, which is half
            // of the 1800 ms cycle, so they alternate. Turning the rings off, or having motion
            // off, clears the opacity animation and hides them.
            foreach (string name in new[] { "Ring1", "Ring2" })
            {
                Ellipse ring = Get<Ellipse>(name);
                var scale = (ScaleTransform)ring.RenderTransform;
                if (!on || !motion)
                {
                    ring.BeginAnimation(OpacityProperty, null);
                    ring.Opacity = 0;
                    continue;
                }
                TimeSpan delay = TimeSpan.FromMilliseconds(name == "Ring1" ? 0 : 900);
                var grow = new DoubleAnimation(0.85, 1.55, TimeSpan.FromMilliseconds(1800))
                {
                    RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                ring.BeginAnimation(OpacityProperty,
                    new DoubleAnimation(0.55, 0, TimeSpan.FromMilliseconds(1800))
                    { RepeatBehavior = RepeatBehavior.Forever, BeginTime = delay });
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker ends. It picks up the last findings, adds notes
        /// for the checks that could not run, and closes any running stage. It then shows the
        /// verdict, the duration and the report actions.
        /// </summary>
        void Finish(string text, string path)
        {
            running = false;
            poll.Stop();
            // The timer is stopped first, so this final Poll does not overlap a timer tick and
            // picks up the findings added since the last one.
            Poll();

            // Не удалось проверить — это не находки, а пометка; добавляем после разбора.
            foreach (string note in scanner.Skipped.Distinct())
                findings.Add(FindingVm.From(new Finding { Level = Level.Info, Section = "Не удалось проверить", Text = note }, ++seen, Brush(Level.Info)));

            // Closes the stage that was still running when the scan ended.
            foreach (StageVm st in stages) if (st.State == "run") Done(st);

            report = text;
            progress = 1;
            // Polls again with progress 1 so the bar is drawn full; seen is already past the
            // scanner's count, so no findings are added twice.
            Poll();
            UpdateCounts();
            Rings(false);

            TextBlock verdict = Get<TextBlock>("VerdictText");
            bool cancel = scanner.Cancel;
            // Precedence is Found, then Suspicious, then cancellation, then clean; a cancelled run
            // with two suspicious findings still reads "Есть что посмотреть".
            verdict.Text = found > 0 ? "Найдены признаки читов"
                : suspicious > 0 ? "Есть что посмотреть"
                : cancel ? "Проверка остановлена" : "Признаков читов нет";
            // The colour is set as a resource reference, so it follows later theme switches.
            verdict.SetResourceReference(TextBlock.ForegroundProperty, found > 0 ? "Danger" : suspicious > 0 ? "Warn" : "Text");

            // 125 s reads "2 мин 5 с" and 42 s reads "42 с".
            string t = (int)total.Elapsed.TotalMinutes > 0
                ? (int)total.Elapsed.TotalMinutes + " мин " + total.Elapsed.Seconds + " с"
                : total.Elapsed.Seconds + " с";
            // The desktop file is mentioned only when SaveToDesktop returned a path.
            statusText = (cancel ? "Остановлена через " : "Заняло ") + t + (path != null ? ", отчёт на рабочем столе: " + System.IO.Path.GetFileName(path) : "");
            Get<TextBlock>("StatusText").Text = statusText;
            Get<TextBlock>("PercentText").Text = "";
            Get<Button>("StopBtn").Visibility = Visibility.Collapsed;
            foreach (string name in new[] { "CopyBtn", "SaveBtn", "AgainBtn" })
                Get<Button>(name).Visibility = Visibility.Visible;
            Get<TextBlock>("EmptyText").Text = "Здесь ничего нет";

            if (found > 0) Get<ToggleButton>("TileFound").IsChecked = false;
        }

        /// <summary>
        /// Writes the report to the desktop under a name with the local date and time, as UTF-8
        /// with a byte order mark. It returns null on any failure, so the status line then leaves
        /// out the file.
        /// </summary>
        static string SaveToDesktop(string text)
        {
            try
            {
                string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "BrivoLio-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
                return path;
            }
            catch (Exception) { return null; }
        }

        // скриншоты: проверку гонят на образце и ловят на лету
        static void Pump(int ms)
        {
            // Keeps the current thread's dispatcher running for about ms milliseconds, so layout,
            // bindings, animations and queued callbacks progress while the caller waits on the UI
            // thread.
            var wait = Stopwatch.StartNew();
            while (wait.ElapsedMilliseconds < ms)
            {
                var frame = new DispatcherFrame();
                // The frame ends only when this Background-priority item runs, which happens after
                // the higher-priority work already queued, including layout and rendering.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                System.Windows.Threading.Dispatcher.PushFrame(frame);
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Shows the window at 40,40 without activating it, and sets the theme and page through the
        /// same controls a user would use, so their handlers run. For the scan and result modes it
        /// first runs a fixture scan to the end. It then waits 900 ms and saves the window as a PNG
        /// before closing it.
        /// </summary>
        public void Shot(string path, string mode, string theme)
        {
            Left = 40; Top = 40;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowActivated = false;
            Show();
            if (theme == "light") Get<ToggleButton>("ThemeSw").IsChecked = true;
            if (mode == "settings") Get<RadioButton>("NavSettings").IsChecked = true;
            if (mode == "about") Get<RadioButton>("NavAbout").IsChecked = true;

            if (mode == "scan" || mode == "result")
            {
                options.Fixture = true;
                // Begin returns at once, so the loop pumps the dispatcher until Finish, which runs
                // through BeginInvoke, clears running.
                Begin();
                while (running) Pump(30);

                if (mode == "result")
                {
                    if (theme == "light")
                    {
                        // The search runs through TextChanged and the filter. Pump then lets the
                        // list update before matching findings are expanded.
                        Get<TextBox>("SearchBox").Text = "Wers1ze";
                        Pump(100);
                        foreach (FindingVm f in findings)
                            if (f.Raw.Contains("Wers1ze") && f.Reason.Contains("баллов")) f.Expanded = true;
                    }
                }
                else
                {
                    // после проверки изображаем её в середине
                    running = true;
                    // After the finished fixture run, the window is set back to a mid-scan look:
                    // Begin is blocked again by running, and the verdict, stages, status, buttons,
                    // rings and a bar at 46% are set by hand.
                    Get<TextBlock>("VerdictText").Text = "Идёт проверка";
                    Get<TextBlock>("VerdictText").ClearValue(TextBlock.ForegroundProperty);
                    foreach (StageVm st in stages) st.State = "wait";
                    // Two finished stages are inserted at the top, so the first scanner stages
                    // move to index 2 and 3; this needs the scanner to have at least two stage
                    // names.
                    stages.Insert(0, new StageVm { Title = "Запущенная Java", State = "done", Time = "3 с" });
                    stages.Insert(1, new StageVm { Title = "Память Minecraft", State = "done", Time = "42 с" });
                    stages[2].State = "done"; stages[3].State = "run";
                    Get<TextBlock>("StatusText").Text = "Jar: sodium-fabric-0.6.jar";
                    Get<Button>("StopBtn").Visibility = Visibility.Visible;
                    foreach (string name in new[] { "CopyBtn", "SaveBtn", "AgainBtn" })
                        Get<Button>(name).Visibility = Visibility.Collapsed;
                    Rings(true);
                    FrameworkElement fill = Get<FrameworkElement>("BarFill");
                    fill.BeginAnimation(WidthProperty, null);
                    fill.Width = ((FrameworkElement)fill.Parent).ActualWidth * 0.46;
                }
            }

            // Gives layout and the entry animations time to settle before the render.
            Pump(900);
            // Renders at 96 DPI, so the bitmap is the window's size in device-independent pixels.
            var bmp = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(this);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream f = File.Create(path)) png.Save(f);
            Close();
        }
    }
}
