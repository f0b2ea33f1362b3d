/*
 * Finds the part that owns a selected entity by trying lookups in a fixed order: the entity
 * itself, then its part, its RPart's part, its parent, its RPart's parent, its body's part or body
 * RPart's part, and finally its face's part. The first non-null result is returned.
 */
using sxnet;

namespace ICADAutoFasten
{
    public partial class Program
    {
        static SxEntPart ResolveOwningPartLight(dynamic entity)
        {
            // Normalization runs before any probe, so every lookup below works on the normalized
            // entity; a null here ends the search at once.
            entity = NormalizeSelectedEntity(entity);
            if (entity == null) return null;
            var ownerPart = entity as SxEntPart;
            if (ownerPart != null) return ownerPart;

            // Each probe goes through TryGet, and a null result moves on to the next probe, so the
            // order of these blocks sets which owner wins.
            var part = TryGet(() => (SxEntPart)entity.getPart());
            if (part != null) return part;

            var rpart = TryGet(() => entity.getRPart());
            if (rpart != null)
            {
                part = TryGet(() => (SxEntPart)rpart.getPart());
                if (part != null) return part;
            }

            var parent = TryGet(() => (SxEntPart)entity.getParent());
            if (parent != null) return parent;

            parent = TryGet(() => (SxEntPart)rpart.getParent());
            if (parent != null) return parent;

            var body = TryGet(() => entity.getBody());
            if (body != null)
            {
                part = TryGet(() => (SxEntPart)body.getPart());
                if (part != null) return part;
                var bodyRPart = TryGet(() => body.getRPart());
                if (bodyRPart != null)
                {
                    part = TryGet(() => (SxEntPart)bodyRPart.getPart());
                    if (part != null) return part;
                }
            }

            var face = TryGet(() => entity.getFace());
            if (face != null)
            {
                part = TryGet(() => (SxEntPart)face.getPart());
                if (part != null) return part;
            }

            // Reached when no route yields a part.
            return null;
        }
    }
}
