/*
 * Reads a dynamic point's x, y and z into a three-element double array, or returns null if the
 * point or any coordinate is missing or not convertible.
 */
namespace ICADAutoFasten
{
    public partial class Program
    {
        private static double[] TryReadPoint(dynamic point)
        {
            if (point == null) return null;
            bool hasX = TryGet(() => point.x, null) != null;
            bool hasY = TryGet(() => point.y, null) != null;
            bool hasZ = TryGet(() => point.z, null) != null;
            // One missing coordinate rejects the whole point; none is defaulted.
            if (!hasX || !hasY || !hasZ) return null;
            try
            {
                double[] values = new double[3];
                // A failed cast, such as a non-numeric member, lands in the catch and yields null.
                values[0] = (double)point.x;
                values[1] = (double)point.y;
                values[2] = (double)point.z;
                return values;
            }
            catch
            {
                return null;
            }
        }
    }
}
