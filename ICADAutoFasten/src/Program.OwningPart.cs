namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Resolves the part owning a selected item by trying its links in a fixed order; the first
        /// non-null result wins, and null is returned when every route fails.
        /// </summary>
        static sxnet.SxEntPart ResolveOwningPart(dynamic entity)
        {
            // Normalising first means the type checks and link calls below see the normalised item
            // rather than the raw selection.
            entity = NormalizeSelectedEntity(entity);
            if (entity == null) return null;

            // 1) already a part?
            if (entity is sxnet.SxEntPart p) return p;

            // 2) entity may expose getPart()
            dynamic part = TryGet(() => (sxnet.SxEntPart)entity.getPart());
            if (part != null) return part;

            // 3) entity may expose getRPart()
            dynamic rpart = TryGet(() => entity.getRPart());
            if (rpart != null)
            {
                part = TryGet(() => (sxnet.SxEntPart)rpart.getPart());
                if (part != null) return part;
            }

            // 4) getParent() on the entity, then on its RPart
            dynamic parentObj = TryGet(() => (sxnet.SxEntPart)entity.getParent());
            if (parentObj != null) return parentObj;

            // rpart may be null here when getRPart failed; the call then throws inside TryGet and
            // is treated as no result.
            dynamic parent = TryGet(() => (sxnet.SxEntPart)rpart.getParent());
            if (parent != null) return parent;

            // 5) Some expose getBody()
            dynamic body = TryGet(() => entity.getBody());
            if (body != null)
            {
                part = TryGet(() => (sxnet.SxEntPart)body.getPart());
                if (part != null) return part;

                dynamic bodyRPart = TryGet(() => body.getRPart());
                if (bodyRPart != null)
                {
                    part = TryGet(() => (sxnet.SxEntPart)bodyRPart.getPart());
                    if (part != null) return part;
                }
            }

            // 6) Sometimes entity is a wrapper that points to an underlying face
            dynamic face = TryGet(() => entity.getFace());
            if (face != null)
            {
                part = TryGet(() => (sxnet.SxEntPart)face.getPart());
                if (part != null) return part;
            }

            // 7) For a SxEntSeg, search for the part that contains this seg (last resort)
            if (entity is sxnet.SxEntSeg seg)
            {
                // Runs only after every direct link has failed, since it is a search rather than a
                // lookup.
                part = FindPartContainingSeg(seg);
                if (part != null) return part;
            }

            return null;
        }
    }
}
