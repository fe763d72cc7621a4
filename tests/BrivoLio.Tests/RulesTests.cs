using System;
using System.Collections.Generic;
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
            Assert.Equal("nursultan", BrivoLio.Rules.StrongHit("Nur-Sultan Client.exe"));
            Assert.Equal("nursultan", BrivoLio.Rules.StrongHit("nursultan.jar"));
            Assert.Equal("meteorclient", BrivoLio.Rules.StrongHit("Meteor_Client 0.5.8"));
            foreach (string ordinary in new[] { "sodium-fabric-0.5.3.jar", "OptiFine_1.20.1.jar", "Discord.exe", "javaw.exe", "fabric-api.jar" })
                Assert.Null(BrivoLio.Rules.StrongHit(ordinary));
        }

        [Fact]
        public void ToolsAndModeratorWords()
        {
            Assert.Matches(BrivoLio.Rules.Tools, "ProcessHacker.exe");
            Assert.Matches(BrivoLio.Rules.Tools, "Extreme Injector v3.exe");
            Assert.Matches(BrivoLio.Rules.Tools, "OP AutoClicker.exe");
            Assert.DoesNotMatch(BrivoLio.Rules.Tools, "javaw.exe");
            Assert.Matches(BrivoLio.Rules.ModeratorFiles, "AutoBuy.jar");
            Assert.DoesNotMatch(BrivoLio.Rules.ModeratorFiles, "sodium.jar");
        }

        [Fact]
        public void ExternalRulesAddHashesAndNames()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules.txt");
            string hash = new string('A', 64);
            File.WriteAllText(path, "# secret-side comment\n\n  " + hash + "  Some Loader 2\nShadow-Hack Client\n---\n");
            try
            {
                BrivoLio.Rules.LoadExternal();
                Assert.Equal("Some Loader 2", BrivoLio.Rules.Hashes[new string('a', 64)]);
                Assert.Equal("shadowhackclient", BrivoLio.Rules.StrongHit("ShadowHackClient_v2.exe"));
                Assert.Null(BrivoLio.Rules.StrongHit("secretsidecomment.exe"));
                Assert.Null(BrivoLio.Rules.StrongHit("sodium.jar"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void VerdictFollowsTheWorstLevel()
        {
            Finding F(Level level) => new Finding { Level = level, Section = "s", Text = "t" };
            Assert.Equal("Признаков читов не найдено", Report.Verdict(new List<Finding> { F(Level.Info) }));
            Assert.Equal("Есть подозрительное, нужно смотреть вручную", Report.Verdict(new List<Finding> { F(Level.Info), F(Level.Suspicious) }));
            Assert.Equal("Найдены признаки читов", Report.Verdict(new List<Finding> { F(Level.Suspicious), F(Level.Found) }));
        }
    }
}
