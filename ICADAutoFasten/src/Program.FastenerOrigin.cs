using System.Collections.Generic;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Returns the first readable position from the selected item or its related parts, or null
        /// when none of them yields one.
        /// </summary>
        private static double[] ResolveExistingFastenerOrigin(dynamic entity)
        {
            entity = NormalizeSelectedEntity(entity);
            if (entity == null)
            {
                return null;
            }

            List<dynamic> queue = new List<dynamic>();
            AddEntityIfPresent(queue, TryGet(() => entity.device));
            AddEntityIfPresent(queue, entity);
            AddEntityIfPresent(queue, TryGet(() => entity.tiePt));
            AddEntityIfPresent(queue, TryGet(() => entity.parStEnd));

            // Recorded position details are tried on every candidate before any point fallback, so
            // a recorded position on a later candidate beats a tie point on an earlier one.
            foreach (dynamic related in queue)
            {
                double[] relationOrigin = ResolveOriginFromInfDetail(related, preferPositionField: true);
                if (relationOrigin != null)
                {
                    return relationOrigin;
                }
            }

            foreach (dynamic related in queue)
            {
                // Fallbacks are evaluated eagerly for each candidate; order within the array sets
                // priority.
                dynamic[] points =
                {
                    ResolveOriginFromInfDetail(related, preferPositionField: false),
                    TryReadPoint(TryGet(() => related.tiePt)),
                    TryReadPoint(TryGet(() => related.stEnd)),
                    TryReadPoint(TryGet(() => related.endPos))
                };

                foreach (dynamic point in points)
                {
                    if (point != null)
                    {
                        return point;
                    }
                }
            }

            return null;
        }
    }
}
