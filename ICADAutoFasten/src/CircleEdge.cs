/*
 * Plain data structs: a circle edge's radius, center and face normal; a flag with two counts; and
 * a rectangle's four integer edges.
 */
namespace ICADAutoFasten
{
    internal struct CircleEdgeInfo
    {
        public double Radius;
        public double[] Center;
        public double[] FaceNormal;
    }

    internal struct PreciseEdgeCenterRequirement
    {
        public bool Needed;
        public int SaraCount;
        public int ZaguriCount;
    }

    internal struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
