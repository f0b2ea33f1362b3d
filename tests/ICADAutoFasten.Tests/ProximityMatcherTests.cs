/*
 * Feeds hand-made clearance and tap HoleData to ProximityMatcher. It checks which holes pair, the
 * final origin and axis, and the derived lengths, including the flag for a thin through tap.
 */
using System.Collections.Generic;
using Xunit;

namespace ICADAutoFasten.Tests
{
    public class ProximityMatcherTests
    {
        // As Program builds it from the shipped settings.
        private readonly ProximityMatcher _matcher = new ProximityMatcher(0.5, 0.95, 1.0, 0.5, 1.5, 2.0);

        /// <summary>
        /// Every hole sits at y 30 and points along −z, so cases differ only in x, z, depth,
        /// diameter and the through flag.
        /// </summary>
        private static HoleData Hole(HoleType type, double x, double z, double depth, double diameter, bool through = false) => new HoleData
        {
            Type = type,
            Origin = new[] { x, 30.0, z },
            ZVector = new[] { 0.0, 0.0, -1.0 },
            Depth = depth,
            Diameter = diameter,
            IsThrough = through
        };

        [Fact]
        public void ClearanceHoleOverTapGivesOneMatch()
        {
            var clearance = Hole(HoleType.Kiri, 20, 20, 10, 6.6);
            var tap = Hole(HoleType.Tap, 20, 10, 12, 6);

            // The clearance hole starts at z 20 and is 10 deep, and the tap starts at z 10, so the
            // expected values below follow from these numbers.
            var matches = _matcher.MatchHoles(new List<HoleData> { clearance }, new List<HoleData> { tap });

            var match = Assert.Single(matches);
            Assert.Same(clearance, match.ClearanceHole);
            Assert.Same(tap, match.TapHole);
            Assert.Equal(new[] { 20.0, 30.0, 20.0 }, match.FinalOrigin);
            Assert.Equal(new[] { 0.0, 0.0, -1.0 }, match.FinalZVector);
            // 20 − 10 gives a seat-to-tap length of 10; the suggested 19 is that plus the
            // engagement of 9.
            Assert.Equal(10.0, match.SeatToTapEntryLength);
            Assert.Equal(9.0, match.TargetThreadEngagement);
            Assert.Equal(19.0, match.SuggestedLength);
            Assert.False(match.IsThinPlateThroughTap);
        }

        [Fact]
        public void OffsetPastCoordTolGivesNoneAndNoHoleIsUsedTwice()
        {
            var tap = Hole(HoleType.Tap, 20, 10, 12, 6);

            // An x offset of 0.6 mm exceeds the coordinate tolerance of 0.5, so no match is
            // returned.
            Assert.Empty(_matcher.MatchHoles(
                new List<HoleData> { Hole(HoleType.Kiri, 20.6, 20, 10, 6.6) }, new List<HoleData> { tap }));

            var nearer = Hole(HoleType.Kiri, 20.1, 20, 10, 6.6);
            var farther = Hole(HoleType.Zaguri, 20.3, 20, 10, 6.6);
            // Both clearance holes lie within 0.5 mm. The nearer one, 0.1 away, wins even though
            // it is listed second, and the tap is used only once.
            var match = Assert.Single(_matcher.MatchHoles(new List<HoleData> { farther, nearer }, new List<HoleData> { tap }));
            Assert.Same(nearer, match.ClearanceHole);
        }

        [Fact]
        public void ThinThroughTapIsFlagged()
        {
            var match = Assert.Single(_matcher.MatchHoles(
                new List<HoleData> { Hole(HoleType.Kiri, 20, 20, 10, 6.6) },
                new List<HoleData> { Hole(HoleType.Tap, 20, 10, 3, 6, through: true) }));

            Assert.True(match.IsThinPlateThroughTap);
            // A 3 mm through tap is flagged as thin; engagement drops to 5, so the suggested
            // length is 10 + 5 = 15.
            Assert.Equal(5.0, match.TargetThreadEngagement);
            Assert.Equal(15.0, match.SuggestedLength);
        }
    }
}
