/*
 * Checks the Rules matching directly, without a scan: punctuation- and case-insensitive strong
 * names, the tool and moderator patterns, and how rules.txt is parsed. The last test writes
 * rules.txt beside the test executable and deletes it afterwards, but the names it loads stay in
 * the static Strong list.
 */
using System;
using System.IO;
using BrivoLio;
using Xunit;

namespace BrivoLio.Tests
{
    public class RulesTests
    {
        [Fact]
        public void StrongHitIgnoresCaseAndPunctuation()
        {
            Assert.Equal("nursultan", Rules.StrongHit("Nur-Sultan Client.exe"));
            Assert.Equal("nursultan", Rules.StrongHit("nursultan.jar"));
            // Underscore and space are stripped, so "Meteor_Client" meets "meteorclient".
            Assert.Equal("meteorclient", Rules.StrongHit("Meteor_Client 0.5.8"));
            // Common mod and program names must produce no hit, which guards the Strong list
            // against generic words.
            foreach (string ordinary in new[] { "sodium-fabric-0.5.3.jar", "OptiFine_1.20.1.jar", "Discord.exe", "javaw.exe", "fabric-api.jar" })
                Assert.Null(Rules.StrongHit(ordinary));
        }

        [Fact]
        public void ToolsAndModeratorWords()
        {
            Assert.Matches(Rules.Tools, "ProcessHacker.exe");
            Assert.Matches(Rules.Tools, "Extreme Injector v3.exe");
            Assert.Matches(Rules.Tools, "OP AutoClicker.exe");
            Assert.DoesNotMatch(Rules.Tools, "javaw.exe");
            // "AutoBuy" matches through the weak word "auto".
            Assert.Matches(Rules.ModeratorFiles, "AutoBuy.jar");
            Assert.DoesNotMatch(Rules.ModeratorFiles, "sodium.jar");
        }

        [Fact]
        public void ExternalRulesAddHashesAndNames()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.txt");
            // Uppercase hex, to show that the stored key is lowercased.
            string hash = new string('A', 64);
            // Covers a comment, a blank line, leading spaces before a hash line, a plain name, and
            // "---", which reduces to nothing.
            File.WriteAllText(path, "# secret-side comment\n\n  " + hash + "  Some Loader 2\nShadow-Hack Client\n---\n");
            try
            {
                Rules.LoadExternal();
                Assert.Equal("Some Loader 2", Rules.Hashes[new string('a', 64)]);
                // "Shadow-Hack Client" was stored as "shadowhackclient" and is found inside
                // "shadowhackclientv2exe".
                Assert.Equal("shadowhackclient", Rules.StrongHit("ShadowHackClient_v2.exe"));
                // The #-line must not become a name.
                Assert.Null(Rules.StrongHit("secretsidecomment.exe"));
                // Fails if "---" had been added as an empty name, since an empty name matches any
                // text.
                Assert.Null(Rules.StrongHit("sodium.jar"));
            }
            finally { File.Delete(path); }
        }
    }
}
