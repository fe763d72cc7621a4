/*
 * Entry point that loads rules and fonts, parses flags, and then either scans without a window or
 * opens the WPF window. In CLI mode it can write the report to a file and turns the findings into
 * an exit code. With --shot it queues a Shot call on the window and sends window errors to a file
 * next to the shot path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
namespace BrivoLio
{
    static class Program
    {
        public static string ErrorFile;
        public static void Fail(string text)
        {
            // When an error file is set, the text goes to that file and the process exits with
            // code 3, so no message box appears. Otherwise the box shows at most the first 900
            // characters.
            if (ErrorFile != null) { File.WriteAllText(ErrorFile, text); Environment.Exit(3); }
            MessageBox.Show(text.Length > 900 ? text.Substring(0, 900) : text, "BrivoLio");
        }

        [STAThread]
        static int Main(string[] args)
        {
            Rules.LoadExternal();
            Fonts_.Load();
            var extra = new List<string>();
            string outPath = null, shot = null, mode = "home", theme = "dark";
            bool cli = false, fixture = false;
            // Each value flag takes the next argument, and a value flag with nothing after it is
            // ignored. Unknown arguments are skipped, and --mc may repeat, adding one directory
            // each time.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--cli") cli = true;
                else if (args[i] == "--fixture") fixture = true;
                else if (args[i] == "--mc" && i + 1 < args.Length) extra.Add(args[++i]);
                else if (args[i] == "--out" && i + 1 < args.Length) outPath = args[++i];
                else if (args[i] == "--shot" && i + 1 < args.Length) shot = args[++i];
                else if (args[i] == "--mode" && i + 1 < args.Length) mode = args[++i];
                else if (args[i] == "--theme" && i + 1 < args.Length) theme = args[++i];
            }
            if (cli)
            {
                var s = new Scanner(new ScanOptions { ExtraDirs = extra, Fixture = fixture });
                var sw = Stopwatch.StartNew();
                s.Run();
                string report = Report.Build(s, sw.Elapsed);
                // The report is written with a UTF-8 byte order mark.
                if (outPath != null) File.WriteAllText(outPath, report, new UTF8Encoding(true));
                var fs = s.Findings;
                // The exit code is 2 if any finding is Found, otherwise 1 if any is Suspicious,
                // otherwise 0. For example, one Suspicious finding and no Found finding gives 1.
                if (fs.Any(x => x.Level == Level.Found)) return 2;
                if (fs.Any(x => x.Level == Level.Suspicious)) return 1;
                return 0;
            }
            if (shot != null) ErrorFile = shot + ".err.txt";
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.DispatcherUnhandledException += (s, e) =>
            {
                Program.Fail("BrivoLio: ошибка окна\n\n" + e.Exception);
                // Marking the exception handled keeps WPF from ending the app after the message
                // box.
                e.Handled = true;
            };
            var window = new MainWindow(extra);
            if (shot != null)
            {
                app.MainWindow = window;
                // Run() is called without the window, so Run does not show it, and the queued Shot
                // call runs once the dispatcher starts.
                window.Dispatcher.BeginInvoke(new Action(() => window.Shot(shot, mode, theme)));
                app.Run();
                return 0;
            }
            app.Run(window);
            return 0;
        }
    }
}
