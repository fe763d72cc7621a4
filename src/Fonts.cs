/*
 * Extracts four embedded font files into a folder under the temp path and builds three WPF font
 * families from that folder. Each family string names a system font as a fallback. If any step
 * throws, all three fields are set to plain system fonts instead. The fields stay null until Load
 * runs, and Program.Main calls it at startup.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;

namespace BrivoLio
{
    static class Fonts_
    {
        public static FontFamily Pixel, Body, Semi;
        static string dir;
        public static void Load()
        {
            try
            {
                dir = Path.Combine(Path.GetTempPath(), "BrivoLioFonts");
                Directory.CreateDirectory(dir);
                foreach (string f in new[] { "Monocraft.ttf", "Golos-Regular.ttf", "Golos-Semibold.ttf", "Golos-Bold.ttf" })
                {
                    string output = Path.Combine(dir, f);
                    // Files that already exist are kept as they are, so extraction happens only
                    // once per temp folder.
                    if (!File.Exists(output))
                        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(f))
                        using (var o = File.Create(output)) s.CopyTo(o);
                }
                // Backslashes become slashes and one trailing slash is added, so the folder works
                // as the base URI for the "./#Family" references below.
                Uri baseUri = new Uri(dir.Replace('\\', '/').TrimEnd('/') + "/");
                Pixel = new FontFamily(baseUri, "./#Monocraft, Consolas");
                Body = new FontFamily(baseUri, "./#Golos Text, Segoe UI");
                Semi = new FontFamily(baseUri, "./#Golos Text SemiBold, Segoe UI Semibold");
            }
            catch (Exception)
            {
                Pixel = new FontFamily("Consolas");
                Body = new FontFamily("Segoe UI");
                Semi = new FontFamily("Segoe UI Semibold");
            }
        }
    }
}
