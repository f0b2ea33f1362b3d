/*
 * Checks HoleExtractor on the sample plates and on a plate written in code. It covers the hole
 * type taken from the feature name and the nominal size from a diameter or a given size. It also
 * covers dimensions read from named parameters or their aliases, and the entry and bottom edge
 * centres of a counterbored hole.
 */
using System.Linq;
using sxnet;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class HoleExtractorTests
    {
        [Fact]
        public void SamplePlatesGiveTypedHolesAndZaguriEdgeCentres()
        {
            TestModel.CopySample();
            var parts = SxWF.getActive().getPartList();
            var extractor = new HoleExtractor(TestModel.LoadShippedConfig());

            // In the sample, parts[0] is the top plate and parts[1] the base plate, which holds
            // only taps.
            var top = extractor.ExtractHoles(parts[0]);
            var bottom = extractor.ExtractHoles(parts[1]);

            Assert.Equal(new[] { HoleType.Kiri, HoleType.Zaguri, HoleType.Kiri }, top.Select(h => h.Type).ToArray());
            Assert.Equal("M6", top[0].NominalSize);
            var zaguri = top[1];
            Assert.Equal("M8", zaguri.NominalSize);
            Assert.Equal(9.0, zaguri.Diameter);
            Assert.Equal(14.0, zaguri.CounterboreDiameter);
            Assert.Equal(8.6, zaguri.CounterboreDepth, 3);
            Assert.Equal(10.0, zaguri.Depth);
            Assert.True(zaguri.IsThrough);
            // The entry centre is rounded to three places before comparing, while the bottom
            // centre is compared exactly.
            Assert.Equal(new[] { 50.0, 30.0, 11.4 }, zaguri.EntryEdgeCenter.Select(v => System.Math.Round(v, 3)));
            Assert.Equal(new[] { 50.0, 30.0, 10.0 }, zaguri.BottomEdgeCenter);
            Assert.Equal(new[] { "M6", "M8", "M6" }, bottom.Select(h => h.NominalSize));
            Assert.All(bottom, h => Assert.Equal(HoleType.Tap, h.Type));
            Assert.All(bottom, h => Assert.Equal(2L, h.PartId));
        }

        [Fact]
        public void NamesAndAliasesDecideTypeSizeAndDimensions()
        {
            // Five holes are written but three are expected. The parameterless hole at x 50 and
            // the clearance hole at the countersunk hole's position are not returned. The generic
            // hole with a 径 parameter becomes a Kiri hole.
            TestModel.Write(new long[] { 1 }, TestModel.Plate(1, "板", 0, 10, new[]
            {
                TestModel.Hole("皿穴", "", 10, 10, 10, true, ("d", 5.5), ("Ds", 10.4), ("t", 2.7)),
                TestModel.Hole("ねじ穴", "M5", 30, 10, 10, false, ("d", 5), ("ねじ深さ", 10), ("d1", 4.2)),
                TestModel.Hole("穴", "", 50, 10, 10, true),
                TestModel.Hole("キリ穴", "", 10, 10, 10, true, ("d", 6.6)),
                TestModel.Hole("穴", "", 70, 10, 10, true, ("径", 3.4))
            }));
            var extractor = new HoleExtractor(TestModel.LoadShippedConfig());

            var holes = extractor.ExtractHoles(SxWF.getActive().getPartList()[0]);

            Assert.Equal(new[] { HoleType.Sara, HoleType.Tap, HoleType.Kiri }, holes.Select(h => h.Type).ToArray());
            // The countersunk 5.5 mm hole resolves to M5, the tap keeps its given M5, and the 3.4
            // mm hole resolves to M3.
            Assert.Equal(new[] { "M5", "M5", "M3" }, holes.Select(h => h.NominalSize));
            Assert.Equal(10.4, holes[0].CountersinkDiameter);
            Assert.Equal(2.7, holes[0].CountersinkDepth);
            Assert.Equal(5.0, holes[1].Diameter);
            // Depth comes from the ねじ深さ parameter and the pilot diameter from d1.
            Assert.Equal(10.0, holes[1].Depth);
            Assert.Equal(4.2, holes[1].PilotDiameter);
            Assert.Equal(3.4, holes[2].Diameter);
        }
    }
}
