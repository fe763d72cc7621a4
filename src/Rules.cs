/*
 * Keeps the static name lists and patterns that the scanner matches file names and contents
 * against, and lets rules.txt beside the executable extend them at run time. StrongHit lowercases
 * text, drops every character that isn't a letter or digit, and returns the first strong name
 * contained in what remains. LoadExternal appends to Strong and fills Hashes, and since both are
 * static, whatever it adds stays for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrivoLio;

internal static class Rules
{
    // только отличительные имена клиентов: ни одно не встречается в обычных именах файлов
    private static readonly List<string> Strong = new()
    {
        "nursultan", "doomsday", "exloader", "debuda", "wexside", "liquidbounce", "wurst",
        "meteorclient", "rusherhack", "thunderhack", "kamiblue", "aristois", "bleachhack",
    };

    /// <summary>
    /// Unanchored and case-insensitive, so a tool name anywhere in the text matches, e.g. "Extreme
    /// Injector v3.exe" through "injector".
    /// </summary>
    public static readonly Regex Tools = new(
        @"(processhacker|systeminformer|cheatengine|cheat engine|injector|xenos|clicker|ccleaner|bleachbit|privazer|usboblivion|lastactivityview)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keys are lowercase hex SHA-256; values are the display name from rules.txt. A repeated hash
    /// keeps the last name.
    /// </summary>
    public static readonly Dictionary<string, string> Hashes = new();

    /// <summary>
    /// Each row pairs a class-path prefix with a display name; several prefixes can share a name,
    /// as the two ThunderHack rows do.
    /// </summary>
    public static readonly string[,] CheatPackages =
    {
        { "net/wurstclient/", "Wurst" },
        { "meteordevelopment/meteorclient/", "Meteor Client" },
        { "net/ccbluex/liquidbounce/", "LiquidBounce" },
        { "org/rusherhack/", "RusherHack" },
        { "dev/thunderhack/", "ThunderHack" },
        { "thunder/hack/", "ThunderHack" },
        { "me/zeroeightsix/kami/", "KAMI" },
        { "com/lambda/client/", "Lambda" },
    };

    public static readonly string[] Functions =
    {
        "killaura", "triggerbot", "aimassist", "autocrystal", "crystalaura", "wallhack", "noslowdown",
        "cheststealer", "autototem", "clickgui", "silentaim", "blockesp", "entityesp", "playeresp",
    };

    // слабые слова из списка модераторов: сами по себе не улика
    private const string ModeratorWords = "(bot|auto|player|macro|bypass|xray|ghost)";
    /// <summary>
    /// Two separate instances of the same pattern, one for file names and one for the recent-items
    /// list.
    /// </summary>
    public static readonly Regex ModeratorFiles = new(ModeratorWords, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    public static readonly Regex ModeratorRecent = new(ModeratorWords, RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// "Nur-Sultan Client.exe" becomes "nursultanclientexe", so separators and case never block a
    /// match.
    /// </summary>
    private static string Plain(string text) =>
        new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static string? StrongHit(string text)
    {
        string plain = Plain(text);
        // Returns null when nothing matches; order follows Strong, so built-in names win over
        // names loaded later.
        return Strong.FirstOrDefault(plain.Contains);
    }

    // rules.txt рядом с BrivoLio.exe: «<sha256> <имя>» добавляет хеш, любая другая строка — имя чита
    public static void LoadExternal()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.txt");
        if (!File.Exists(path)) return;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            // Blank lines and #-comments are skipped before matching.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Exactly 64 hex digits, whitespace, then a name; the hash is lowercased for the key,
            // and the name after it stays as written.
            Match hash = Regex.Match(line, @"^([0-9A-Fa-f]{64})\s+(.+)$");
            string name = Plain(line);
            // Names that Plain empties, such as "---", are dropped: string.Contains("") is true
            // for every text, so an empty name would make StrongHit match everything.
            if (hash.Success) Hashes[hash.Groups[1].Value.ToLowerInvariant()] = hash.Groups[2].Value;
            else if (name.Length > 0 && !Strong.Contains(name)) Strong.Add(name);
        }
    }
}
