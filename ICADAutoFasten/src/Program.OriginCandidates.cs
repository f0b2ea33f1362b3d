/*
 * Builds deduplicated lists of candidate entities and origin points. An entity is skipped if it is
 * already present by reference or shares a nonzero id from GetEntityId. A point is skipped if it
 * lies within the tolerance of any stored point. Origins come from an entity's getInfDetail
 * result, read from either its pos field or its cs.org origin.
 */
using System.Collections.Generic;

namespace ICADAutoFasten
{
    public partial class Program
    {
        private static void AddEntityIfPresent(List<object> entities, object entity)
        {
            if (entity == null)
            {
                return;
            }

            foreach (object item in entities)
            {
                if (object.ReferenceEquals(item, entity))
                {
                    return;
                }

                long itemId = GetEntityId(item);
                long entityId = GetEntityId(entity);
                // An id of 0 counts as no id, so two distinct objects that both lack an id are
                // both added.
                if (itemId != 0L && itemId == entityId)
                {
                    return;
                }
            }

            entities.Add(entity);
        }

        private static double[] ResolveOriginFromInfDetail(object entity, bool preferPositionField)
        {
            if (entity == null)
            {
                return null;
            }

            object detail = TryGet(() => (object)((dynamic)entity).getInfDetail(), null);
            if (detail == null)
            {
                return null;
            }

            if (preferPositionField)
            {
                return TryReadPoint(TryGet(() => ((dynamic)detail).pos, null));
            }

            return TryReadPoint(TryGet(() => ((dynamic)detail).cs.org, null));
        }

        private static bool AddDistinctPosition(List<double[]> positions, List<string> positionSources, double[] position, double tol, string source)
        {
            if (position == null || position.Length < 3)
            {
                return false;
            }

            // Comparing squared distances avoids a square root. With tol 0.5, tol2 is 0.25, so an
            // offset of (0.3, 0.3, 0) gives 0.18 and the point is rejected.
            double tol2 = tol * tol;
            foreach (double[] existing in positions)
            {
                double dx = existing[0] - position[0];
                double dy = existing[1] - position[1];
                double dz = existing[2] - position[2];
                if (dx * dx + dy * dy + dz * dz <= tol2)
                {
                    return false;
                }
            }

            // Storing a new three-element copy drops any extra components and keeps the stored
            // point separate from the caller's array.
            positions.Add(new double[] { position[0], position[1], position[2] });
            if (positionSources != null)
            {
                // When a source list is given, it stays index-aligned with positions.
                positionSources.Add(source ?? "unknown");
            }

            return true;
        }
    }
}
