/*
 * Writes a model with one plate and four fasteners and calls Program's private scan through
 * reflection. It checks which fasteners count as near the target plate and whether each is kept by
 * origin or by box.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using sxnet;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class ExistingFastenerScanTests
    {
        [Fact]
        public void FastenersNearTheTargetsAreFoundByOriginElseByBox()
        {
            TestModel.Write(new long[] { 1 },
                TestModel.Plate(1, "上板", 10, 20, new[] { TestModel.Hole("キリ穴", "", 20, 30, 20, true, ("d", 6.6)) }),
                TestModel.Fastener(3, "六角穴付きボルト M6", TestModel.Pos(20, 30, 20), 20, 30, 0, 26),
                TestModel.Fastener(4, "小ねじ M4", null, 50, 30, 12, 24),
                TestModel.Fastener(5, "ピン", TestModel.Pos(80, 30, 20), 80, 30, 0, 26),
                TestModel.Fastener(6, "六角穴付きボルト M6", TestModel.Pos(500, 30, 20), 500, 30, 0, 26));
            var wf = SxWF.getActive();
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            // Clears Program's static caches first so detection results from another test's model
            // cannot leak into this scan.
            typeof(Program).GetMethod("ResetDetectionCaches", flags).Invoke(null, null);

            var scan = (ExistingBoltScanResult)typeof(Program).GetMethod("CollectExistingFastenerScan", flags).Invoke(null,
                new object[] { wf, new List<object> { wf.getPartList()[0] }, new HashSet<long> { 1 } });

            // Fasteners 3 and 5 are kept by origin, including the pin, and fastener 6 at x 500 is
            // left out. Fastener 4 has no origin, so it is kept only as a box whose minimum x is
            // 47.
            Assert.Equal(new[] { 20.0, 80.0 }, scan.Positions.Select(p => p[0]));
            Assert.Contains("partId=3", scan.PositionSources[0]);
            Assert.Equal(2, scan.OriginPositionCount);
            dynamic box = Assert.Single(scan.BBoxes);
            Assert.Equal(47.0, (double)box.min.x);
        }
    }
}
