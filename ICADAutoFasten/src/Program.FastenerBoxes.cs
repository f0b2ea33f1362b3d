/*
 * Tests whether a 3D point lies inside any box in the list, with each box grown by tol on every
 * side.
 */
using System.Collections.Generic;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// The box fields min and max are resolved at run time, and pos needs indexes 0 to 2.
        /// </summary>
        public static bool IsPointNearExistingFastener(double[] pos, List<dynamic> bboxes, double tol)
        {
            foreach (var b in bboxes)
            {
                // tol分緩和して内外判定（簡易距離）
                if (pos[0] >= b.min.x - tol && pos[0] <= b.max.x + tol &&
                    pos[1] >= b.min.y - tol && pos[1] <= b.max.y + tol &&
                    pos[2] >= b.min.z - tol && pos[2] <= b.max.z + tol)
                    return true;
            }
            // An empty list also gives false.
            return false;
        }
    }
}
