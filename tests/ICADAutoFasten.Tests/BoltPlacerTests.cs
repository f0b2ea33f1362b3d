/*
 * Runs BoltPlacer on the sample model with a guard that knows one existing origin near x 20 and
 * one box around x 50. Across two runs, only the bolt at x 80 should be placed.
 */
using System.Collections.Generic;
using System.Linq;
using sxnet;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class BoltPlacerTests
    {
        [Fact]
        public void DuplicateGuardSkipsExistingOriginsBoxesAndRepeats()
        {
            string model = TestModel.CopySample();
            var config = TestModel.LoadShippedConfig();
            var box = new SxBox { min = new SxPos(47, 27, 0), max = new SxPos(53, 33, 11) };
            // The origin lies 0.5 mm from the pair at x 20, within matchTol 2.0, and the box spans
            // 47–53 by 27–33, covering the pair at x 50.
            var guard = new PlacementDuplicateGuard(new List<double[]> { new[] { 20.5, 30.0, 20.0 } },
                new List<string> { "bolt A" }, new List<dynamic> { box }, 0.5, 2.0);
            var placer = new BoltPlacer(config, guard);
            var extractor = new HoleExtractor(config);
            var holes = SxWF.getActive().getPartList().SelectMany(p => extractor.ExtractHoles(p)).ToList();
            var matches = new ProximityMatcher(0.5, 0.95, 1.0, 0.5, 1.5, 2.0)
                .MatchHoles(holes.FindAll(h => h.Type != HoleType.Tap), holes.FindAll(h => h.Type == HoleType.Tap))
                .OrderBy(m => m.FinalOrigin[0]).ToList();

            placer.PlaceBolts(matches, new List<PlacementErrorItem>());
            // Repeats the last match with the same guard, so the bolt recorded in the first run is
            // skipped this time.
            placer.PlaceBolts(matches.Skip(2).ToList(), new List<PlacementErrorItem>());

            // The sample holds three parts before any run, so parts after the third are new bolts.
            var placed = TestModel.Parts(model).Skip(3).ToList();
            var bolt = Assert.Single(placed);
            Assert.Equal(80.0, (double)bolt.origin.x);
        }
    }
}
