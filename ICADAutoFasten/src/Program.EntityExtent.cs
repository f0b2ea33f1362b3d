/*
 * Finds an extent for a selected entity by normalizing it, asking the entity for its extent, and
 * otherwise using the extent of its owning part.
 */
namespace ICADAutoFasten
{
    public partial class Program
    {
        private static object GetEntityExtent(dynamic entity)
        {
            entity = NormalizeSelectedEntity(entity);
            if (entity == null)
            {
                return null;
            }
            // A null here, whether returned or the null fallback passed to TryGet, moves on to the
            // owning-part lookup.
            dynamic result = TryGet(delegate
            {
                return entity.getExtent();
            }, null);
            if (result != null)
            {
                return result;
            }
            dynamic ownerPart = ResolveOwningPart(entity);
            if (ownerPart != null)
            {
                return TryGet(delegate
                {
                    return ownerPart.getExtent();
                }, null);
            }
            // Reached when no owning part is resolved.
            return null;
        }
    }
}
