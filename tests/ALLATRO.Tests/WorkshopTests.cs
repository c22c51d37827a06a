/*
 * Drives the game through scripted runs and checks what lands on disk: painted dye layers, the
 * daily random-look count and chosen card skins. Each UI test starts on fresh data, replays the
 * shared first-visit steps for Alice, appends its own commands, then reads the run's text output
 * and the files in her account folder. One test skips the UI to round-trip a dye document through
 * Save and TryLoad, and the style test also parses choice text directly.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using ALLATRO.Game;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using UnityEngine;
using Xunit;

namespace ALLATRO.Tests
{
    public class WorkshopTests
    {
        static string Account(string data, string name) => Path.Combine(PlayerRun.Folder(data), "accounts", name);
        /// <summary>
        /// The random-look file writes the date in this fixed invariant form before its count, so
        /// the expected text has to be built the same way.
        /// </summary>
        static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        static readonly string[] FirstVisit = { "frames 30", "type Alice", "click OK", "frames 60", "key Space", "frames 60" };

        /// <summary>
        /// LoadImage replaces the 2×2 starting size with the PNG's own size, and the flat pixel
        /// array runs row by row, so y * width + x picks column x of row y.
        /// </summary>
        static Color32 Pixel(string png, int x, int y)
        {
            var tex = new Texture2D(2, 2);
            tex.LoadImage(File.ReadAllBytes(png));
            return tex.GetPixels32()[y * tex.width + x];
        }

        [Fact]
        public void PaintTwoZonesApplyAPresetUndoItAndSave()
        {
            string data = PlayerRun.NewData();
            // Each paint step picks a swatch, points at a zone, dumps the screen so the zone under
            // the cursor is named in the output, then clicks. The Ocean preset is undone by Z, so
            // only the two painted colours should reach the save made by S.
            string output = PlayerRun.Run(data, FirstVisit.Concat(new[]
            {
                "click Create", "click Hand", "frames 3",
                "click Swatch3", "mouse 633 540", "frames 2", "screen", "key Mouse0", "frames 2",    // the front logo: red
                "click Swatch6", "mouse 633 700", "frames 2", "screen", "key Mouse0", "frames 2",    // the body above it: blue
                "click Ocean", "frames 2", "key Z", "frames 2",                                     // a preset, undone
                "click Tall", "frames 2",                                                           // a body type
                "click Back", "click Back", "key S", "frames 10", "quit",
            }).ToArray());
            Assert.Contains("Under the cursor: logo base", output);
            Assert.Contains("Under the cursor: body", output);

            string dye = Path.Combine(Account(data, "n-alice"), "dye");
            foreach (string f in new[] { "local.png", "local.brush.png", "local.finish.png", "local.txt" })
                Assert.True(File.Exists(Path.Combine(dye, f)), f);
            string[] lines = File.ReadAllLines(Path.Combine(dye, "local.txt"));
            Assert.Equal("layout 1", lines[0]);
            // Zones are saved as hex RGB: 2C4A7A is 44, 74, 122 and D42A3B is 212, 42, 59, which
            // match the pixel checks below.
            Assert.Contains("zone body 2C4A7A", lines);
            Assert.Contains("zone logoBase D42A3B", lines);
            Assert.Contains("body tall", lines);
            string png = Path.Combine(dye, "local.png");
            Assert.Equal(new Color32(212, 42, 59, 255), Pixel(png, 512, 853));     // face 4's centre
            Assert.Equal(new Color32(44, 74, 122, 255), Pixel(png, 170, 512));     // face 0's centre
        }

        [Fact]
        public void RandomLooksStopAtThreeADayAndBackAsksBeforeLeaving()
        {
            string data = PlayerRun.NewData();
            string random = Path.Combine(Account(data, "n-alice"), "random.txt");
            // The fourth R must be refused, leaving the count at three and the button off. Escape
            // then asks to save, and leaving without saving must write no dye record.
            string first = PlayerRun.Run(data, FirstVisit.Concat(new[]
            {
                "key R", "key R", "key R", "frames 2", "key R", "frames 2", "screen",
                "key Escape", "frames 2", "screen", "click Leave without saving", "frames 5", "quit",
            }).ToArray());
            Assert.Contains("ui button (off): Random", first);
            Assert.Equal(Today + " 3", File.ReadAllText(random).Trim());
            Assert.Contains("ui text: Save your changes?", first);
            Assert.False(File.Exists(Path.Combine(Account(data, "n-alice"), "dye", "local.txt")));

            File.WriteAllText(random, "2000-01-01 3\n");                   // yesterday's count does not carry
            // On a new day a single R restarts the count at one, and Save and leave writes the
            // record before the title returns.
            string second = PlayerRun.Run(data, new[]
            {
                "frames 20", "click Workshop", "frames 30", "key M", "key M", "key R", "frames 2", "key Escape", "frames 2",
                "click Save and leave", "frames 5", "screen", "quit",
            });
            Assert.Equal(Today + " 1", File.ReadAllText(random).Trim());
            Assert.True(File.Exists(Path.Combine(Account(data, "n-alice"), "dye", "local.txt")));
            Assert.Contains("ui button: Workshop", second);                 // back on the title
            Assert.Contains("i G2.Muted 0", File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "PlayerPrefs.txt")));   // M twice: muted, then not
        }

        [Fact]
        public void ADyeDocumentLoadsBackAsSavedAndRefusesDamagedFiles()
        {
            // The first Size * 10 entries of ZoneA become logoBase. The rest keep their starting
            // value, which the test expects to read back as body.
            var zones = new DyeZoneMap();
            for (int i = 0; i < DyeZoneMap.Size * 10; i++) zones.ZoneA[i] = (byte)DyeZone.logoBase;
            zones.Index();
            var presets = DyePresets.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", "Workshop", "presets.txt")));
            var doc = new DyeDocument(zones, presets);
            doc.SetZone(DyeZone.logoBase, new Color32(1, 2, 3, 255), DyeFinish.Gloss);
            string dir = PlayerRun.NewData();
            doc.Save(dir, "a");

            // (5, 5) falls in the filled band and must return the colour and finish set on
            // logoBase, while (5, 500) lies outside the band.
            Assert.True(DyeDocument.TryLoad(dir, "a", zones, presets, out var back, out string error), error);
            Assert.Equal(new Color32(1, 2, 3, 255), back.Sample(5, 5));
            Assert.Equal(DyeFinish.Gloss, back.FinishAt(5, 5));
            Assert.Equal(DyeZone.body, back.ZoneAt(5, 500));

            Assert.False(DyeDocument.TryLoad(dir, "missing", zones, presets, out _, out error));
            Assert.StartsWith("no dye at", error);
            // Damaging only the brush layer fails the whole load, and the error names that layer.
            File.WriteAllText(Path.Combine(dir, "a.brush.png"), "not a png");
            Assert.False(DyeDocument.TryLoad(dir, "a", zones, presets, out _, out error));
            Assert.Equal("brush layer unreadable", error);
        }

        [Fact]
        public void StylePageSetsResetsAndReadsBackCardSkins()
        {
            string data = PlayerRun.NewData();
            // Clicking a card toggles its selection. After Hearts high is applied to ♣A, ♣2 and
            // ♣3, the next two clicks leave only ♣2 selected for the reset, and the last two leave
            // only ♣3 selected.
            string output = PlayerRun.Run(data, FirstVisit.Concat(new[]
            {
                "click Style", "frames 2", "click Row3/Cards/Card0", "click Row3/Cards/Card1", "click Row3/Cards/Card2",
                "click Choose a skin", "frames 2", "click Hearts high", "click Use", "frames 2", "screen",      // ♣A ♣2 ♣3 → hearts_high
                "click Row3/Cards/Card0", "click Row3/Cards/Card2", "click Reset to default", "frames 2", "screen",   // ♣2 back
                "click Row3/Cards/Card1", "click Row3/Cards/Card2", "click Choose a skin", "frames 2",
                "click Clubs low", "click Use", "frames 2", "screen", "quit",                 // ♣3 to its own default
            }).ToArray());
            Assert.Contains("Hearts high on 3 cards", output);
            Assert.Contains("1 cards back to their default", output);
            string styles = Path.Combine(Account(data, "n-alice"), "styles.txt");
            // With comment lines dropped, only ♣A's pick remains: ♣2 was reset and ♣3 was set to
            // its own default, so neither keeps a line.
            Assert.Equal(new[] { "version 1", "card CA hearts_high" }, File.ReadAllLines(styles).Where(l => !l.StartsWith("#")));

            string practice = PlayerRun.Run(data, new[] { "frames 20", "click Practice", "frames 2", "click ♣A · duel", "frames 30", "quit" });
            Assert.Contains("map style pack 'hearts_high'", practice);               // ♣A's board asks for the chosen skin first

            var picks = new StyleChoices.Picks();
            // The unknown line is skipped and the card line is kept, so one pick remains; the test
            // expects Joker+ to mean Card(Suit.Joker, 2).
            StyleChoices.Parse("version 1\ncard Joker+ clubs_mid\nbogus line\n", picks, "test");
            Assert.Equal("clubs_mid", picks.Cards[new Card(Suit.Joker, 2).Index]);
            Assert.Single(picks.Cards);
            var later = new StyleChoices.Picks();
            StyleChoices.Parse("version 2\ncard SA spades_high\n", later, "test");       // a newer format: nothing honoured
            Assert.Empty(later.Cards);
        }
    }
}
