/*
 * Checks plug-in loading two ways. The first test reads the shared World's captured load log and
 * LethalLib's scrap registry. The second builds a separate Peer from a copied plug-in whose
 * Toaster model has a bad record appended, and reads the console to see that only that item is
 * lost.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace PastelScrap.Tests
{
    [Collection("world")]
    public class LoadingTests
    {
        readonly World _w;
        public LoadingTests(World w) { _w = w; }

        [Fact]
        public void LoadsAll41ItemsAsScrapForAllLevels()
        {
            string log = _w.LoadLog;
            Assert.Contains("[Info   :Cozy Items] Cozy Items 2.0.2 loaded: 41 scrap items.", log);
            Assert.DoesNotContain("[Warning", log);
            Assert.DoesNotContain("[Error", log);
            var scrap = LethalLib.Modules.Items.scrapItems;
            Assert.Equal(41, scrap.Count);
            // Every one of the 41 items must be registered as scrap that can spawn on every level
            // type.
            Assert.All(scrap, s => Assert.True(s.item.isScrap && s.spawnLevels == LethalLib.Modules.Levels.LevelTypes.All));
        }

        [Fact]
        public void ABrokenModelIsLoggedAndOnlyThatItemSkipped()
        {
            string dll = Peer.CopyPlugin();
            // The unknown record goes on a new line at the end of the copy's model file, so the
            // error must name both the file and a line number.
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(dll), "Assets", "Toaster.psm"), "x 1 2 3\n");
            var log = new StringWriter();
            var stdout = Console.Out;
            // The failure is read from the process console, so stdout is swapped only while the
            // Peer is built and is restored even if construction throws.
            Console.SetOut(log);
            try { new Peer(dll); }
            finally { Console.SetOut(stdout); }
            Assert.Matches(@"failed to create Toaster: System.FormatException: .*Toaster.psm:\d+: unknown record 'x'", log.ToString());
            // This is 41 minus the one broken Toaster.
            Assert.Contains("loaded: 40 scrap items.", log.ToString());
        }
    }
}
