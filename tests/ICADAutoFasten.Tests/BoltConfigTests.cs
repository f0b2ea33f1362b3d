/*
 * Checks BoltConfig against the shipped settings file and against a size map built in code. It
 * covers the bolt file for each hole type, the list of sizes, configuration warnings, lookups from
 * diameter to size, and the choice of bolt length from the lengths CSV.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class BoltConfigTests
    {
        [Fact]
        public void ShippedSettingsLoadWithoutWarnings()
        {
            // The test expects no warnings, so any edit to the shipped file that adds an inverted
            // or overlapping range makes it fail.
            var config = BoltConfig.Load(TestModel.ShippedSettings);

            Assert.Equal("六角穴付きボルト@3DPARAM.icd", config.GetBoltFileForHoleType(HoleType.Zaguri));
            Assert.Equal("皿小ねじ@3DPARAM.icd", config.GetBoltFileForHoleType(HoleType.Sara));
            Assert.Equal(new[] { "M3", "M4", "M5", "M6", "M8", "M10", "M12" }, config.SizeMap.Select(e => e.Size));
            Assert.Contains("lz", config.HoleParams.GetForType(HoleType.Zaguri).CounterboreDepth);
            Assert.Empty(config.GetConfigurationWarnings());
        }

        [Fact]
        public void SizeMapWarnsOfInvertedAndOverlappingRanges()
        {
            // M5 and M6 share the endpoint 6.4, and the lowercase m8 entry has its minimum above
            // its maximum.
            var config = new BoltConfig
            {
                SizeMap = new List<SizeMapEntry>
                {
                    new SizeMapEntry { Size = "M6", MinDia = 6.4, MaxDia = 7.4 },
                    new SizeMapEntry { Size = "m8", MinDia = 10.0, MaxDia = 8.4 },
                    new SizeMapEntry { Size = "M5", MinDia = 5.3, MaxDia = 6.4 }
                }
            };

            var warnings = config.GetConfigurationWarnings().ToList();

            // Exactly two warnings are expected. The inverted entry is reported with its size
            // uppercased as M8. The shared endpoint counts as an overlap, and it is listed M5
            // before M6 even though M6 comes first in the entries.
            Assert.Equal(2, warnings.Count);
            Assert.Contains(warnings, w => w.Contains("不正") && w.Contains("M8 min_dia=10 > max_dia=8.4"));
            Assert.Contains(warnings, w => w.Contains("重複") && w.Contains("M5 [5.3, 6.4]") && w.Contains("M6 [6.4, 7.4]"));
        }

        [Fact]
        public void SizesResolveFromDiameters()
        {
            var config = BoltConfig.Load(TestModel.ShippedSettings);

            // With the shipped map, 6.6 gives M6 and 10.0 gives M8, while 8.0 lies in no range and
            // gives null; the tap lookup gives M8 for 7.9 and null for 0.
            Assert.Equal("M6", config.ResolveSizeFromDiameter(6.6));
            Assert.Equal("M8", config.ResolveSizeFromDiameter(10.0));
            Assert.Null(config.ResolveSizeFromDiameter(8.0));
            Assert.Equal("M8", config.ResolveTapSizeFromDiameter(7.9));
            Assert.Equal("M6", config.ResolveTapSizeFromDiameter(6.6));
            Assert.Null(config.ResolveTapSizeFromDiameter(0));
            Assert.Equal(6.4, config.GetMinimumDiameterForSize("M6"));
        }

        [Fact]
        public void BoltLengthIsTakenFromTheLengthsCsv()
        {
            var config = TestModel.LoadShippedConfig();
            const string bolt = "六角穴付きボルト@3DPARAM.icd";

            // M6 lengths in the CSV: 10, 12, 16, 20, 25, ...
            Assert.Equal(20, config.SelectBoltLength(bolt, "M6", 19, 22));
            Assert.Equal(20, config.SelectBoltLength(bolt, "M6", 24, 22));
            Assert.Equal(-1, config.SelectBoltLength(bolt, "M6", 6, 8));
            // With the round-up flag, 21 gives 25 even though that exceeds the limit of 22.
            Assert.Equal(25, config.SelectBoltLength(bolt, "M6", 21, 22, preferJisRoundUpForThinThrough: true));
            // No row for the size: the target rounded up, within the maximum.
            Assert.False(config.HasBoltLengthDefinition(bolt, "M20"));
            // M20 has no row, so 7.2 is rounded up to 8, which stays within 9.
            Assert.Equal(8, config.SelectBoltLength(bolt, "M20", 7.2, 9));
        }
    }
}
