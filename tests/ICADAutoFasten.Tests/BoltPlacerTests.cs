using System.Collections.Generic;
using System.Linq;
using sxnet;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class BoltPlacerTests
    {
        /// <summary>
        /// Top plate 2 mm thick over a base plate with M6 taps: a 9 mm hole (M8) and a 5.5 mm hole
        /// (M5) over 12 mm deep taps, and a 6.6 mm hole (M6) over a 3 mm deep one.
        /// </summary>
        internal static string WriteReviewModel() => TestModel.Write(new long[] { 1, 2 },
            TestModel.Plate(1, "上板", 10, 12, new[]
            {
                TestModel.Hole("キリ穴", "", 20, 30, 12, true, ("d", 9), ("l", 2)),
                TestModel.Hole("キリ穴", "", 50, 30, 12, true, ("d", 5.5), ("l", 2)),
                TestModel.Hole("キリ穴", "", 80, 30, 12, true, ("d", 6.6), ("l", 2))
            }),
            TestModel.Plate(2, "下板", -5, 10, new[]
            {
                TestModel.Hole("タップ穴", "M6", 20, 30, 10, false, ("d", 6), ("l", 12)),
                TestModel.Hole("タップ穴", "M6", 50, 30, 10, false, ("d", 6), ("l", 12)),
                TestModel.Hole("タップ穴", "M6", 80, 30, 10, false, ("d", 6), ("l", 3))
            }));

        private static List<BoltMatch> MatchModel(BoltConfig config)
        {
            var extractor = new HoleExtractor(config);
            var holes = SxWF.getActive().getPartList().SelectMany(p => extractor.ExtractHoles(p)).ToList();
            var matches = new ProximityMatcher(0.5, 0.95, 1.0, 0.5, 1.5, 2.0).MatchHoles(
                holes.FindAll(h => h.Type != HoleType.Tap), holes.FindAll(h => h.Type == HoleType.Tap));
            return matches.OrderBy(m => m.FinalOrigin[0]).ToList();
        }

        private static PlacementDuplicateGuard EmptyGuard() =>
            new PlacementDuplicateGuard(new List<double[]>(), new List<string>(), new List<dynamic>(), 0.5, 2.0);

        [Fact]
        public void SamplePairsArePlacedWithLengthFromTheCsv()
        {
            string model = TestModel.CopySample();
            var config = TestModel.LoadShippedConfig();
            var errors = new List<PlacementErrorItem>();

            var mismatches = new BoltPlacer(config, EmptyGuard()).PlaceBolts(MatchModel(config).Take(2).ToList(), errors);

            Assert.Empty(mismatches);
            Assert.Empty(errors);
            var placed = TestModel.Parts(model).Skip(3).ToList();
            Assert.Equal(2, placed.Count);
            Assert.Equal("六角穴付きボルト M6", (string)placed[0].name);
            Assert.Equal(20.0, (double)placed[0].vars.l);
            Assert.Equal(10.0, (double)placed[0].vars.b);
            Assert.Equal(new[] { 20.0, 30.0, 20.0 }, new[] { (double)placed[0].origin.x, (double)placed[0].origin.y, (double)placed[0].origin.z });
            Assert.Equal("M8", (string)placed[1].pattern);
            Assert.Equal(16.0, (double)placed[1].vars.l);
            Assert.Equal(14.6, (double)placed[1].vars.b, 3);
        }

        [Fact]
        public void SizeMismatchIsHeldBackAndTooLongIsAnError()
        {
            string model = WriteReviewModel();
            var config = TestModel.LoadShippedConfig();
            var placer = new BoltPlacer(config, EmptyGuard());
            var errors = new List<PlacementErrorItem>();

            var mismatches = placer.PlaceBolts(MatchModel(config), errors);

            Assert.Equal(2, mismatches.Count);
            Assert.Equal(("M6", "M8", 9.0, (double?)6.4, true), (mismatches[0].TapSize, mismatches[0].ClearanceSize,
                mismatches[0].ClearanceDiameter, mismatches[0].MinRequiredDiameter, mismatches[0].CanForcePlace));
            Assert.Equal("M5", mismatches[1].ClearanceSize);
            Assert.False(mismatches[1].CanForcePlace);
            var error = Assert.Single(errors);
            Assert.Equal(("M6", "長さ超過", 80.0), (error.TapSize, error.ErrorMessage, error.Match.FinalOrigin[0]));
            Assert.Equal(2, TestModel.Parts(model).Count);

            Assert.True(placer.PlaceBoltWithSizeOverride(mismatches[0]));
            var bolt = TestModel.Parts(model)[2];
            Assert.Equal("M6", (string)bolt.pattern);
            Assert.Equal(12.0, (double)bolt.vars.l);
        }

        [Fact]
        public void DuplicateGuardSkipsExistingOriginsBoxesAndRepeats()
        {
            string model = TestModel.CopySample();
            var config = TestModel.LoadShippedConfig();
            var box = new SxBox { min = new SxPos(47, 27, 0), max = new SxPos(53, 33, 11) };
            var guard = new PlacementDuplicateGuard(new List<double[]> { new[] { 20.5, 30.0, 20.0 } },
                new List<string> { "bolt A" }, new List<dynamic> { box }, 0.5, 2.0);
            var placer = new BoltPlacer(config, guard);
            var matches = MatchModel(config);

            placer.PlaceBolts(matches, new List<PlacementErrorItem>());
            placer.PlaceBolts(matches.Skip(2).ToList(), new List<PlacementErrorItem>());

            var placed = TestModel.Parts(model).Skip(3).ToList();
            var bolt = Assert.Single(placed);
            Assert.Equal(80.0, (double)bolt.origin.x);
        }
    }
}
