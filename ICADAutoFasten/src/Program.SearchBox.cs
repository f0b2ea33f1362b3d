/*
 * Builds one axis-aligned box around the extents of a set of entities, padded by a margin on every
 * side. Each extent comes from GetEntityExtent, entities with no extent are skipped, and the box
 * corners are widened one component at a time.
 */
using sxnet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Returns null when the sequence is null, empty, or yields no extents; a negative margin
        /// shrinks the box.
        /// </summary>
        private static SxBox BuildSearchBoxForEntities(IEnumerable<dynamic> targetEntities, double margin)
        {
            bool hasExtent = false;
            double minX = 0, minY = 0, minZ = 0, maxX = 0, maxY = 0, maxZ = 0;

            foreach (var ent in targetEntities ?? Enumerable.Empty<dynamic>())
            {
                dynamic extent = GetEntityExtent(ent);
                if (extent == null) continue;
                double x = (double)extent.min.x, y = (double)extent.min.y, z = (double)extent.min.z;
                double X = (double)extent.max.x, Y = (double)extent.max.y, Z = (double)extent.max.z;
                // The first extent seeds the bounds so the zero initial values never reach the
                // result; x extents 5..8 and 2..4 give 2..8.
                if (!hasExtent)
                {
                    minX = x; minY = y; minZ = z; maxX = X; maxY = Y; maxZ = Z; hasExtent = true;
                }
                else
                {
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y); minZ = Math.Min(minZ, z);
                    maxX = Math.Max(maxX, X); maxY = Math.Max(maxY, Y); maxZ = Math.Max(maxZ, Z);
                }
            }

            // hasExtent stays false when every extent was null.
            if (!hasExtent) return null;
            // The margin is added in double before narrowing to float, so margin 1 turns x 2..8
            // into 1..9.
            return new SxBox()
            {
                min = new SxPos((float)(minX - margin), (float)(minY - margin), (float)(minZ - margin)),
                max = new SxPos((float)(maxX + margin), (float)(maxY + margin), (float)(maxZ + margin))
            };
        }
    }
}
