/*
 * Describes a selected entity and reads its numeric ID, passing a fallback to TryGet for each
 * dynamic member read, and appends the SxEntPart items from the active SxWF's part list to a
 * caller's list.
 */
using System.Collections.Generic;
using sxnet;

namespace ICADAutoFasten
{
	public partial class Program
	{
		private static string DescribeSelectedEntity(dynamic selected)
		{
			dynamic entity = NormalizeSelectedEntity(selected);
			if (entity == null)
			{
				// A null after normalizing yields the literal text "null".
				return "null";
			}
			string type = TryGet<dynamic>(() => entity.GetType().FullName, "(unknown)");
			dynamic inf = TryGet<dynamic>(() => entity.getInf(), null);
			// Kind shows "?" when getInf gives null.
			string kind = (inf != null) ? TryGet<dynamic>(() => inf.kind.ToString(), "?") : "?";
			long id = TryGet<dynamic>(() => (long)entity.ID, 0L);
			return string.Format("type={0}, kind={1}, id={2}", type, kind, id);
		}

		private static long GetEntityId(dynamic entity)
		{
			entity = NormalizeSelectedEntity(entity);
			if (entity == null)
			{
				// Zero doubles as the "no ID" result, for null and unreadable IDs alike.
				return 0L;
			}
			return TryGet<dynamic>(() => (long)entity.ID, 0L);
		}

		private static void AddAllParts(List<SxEntPart> targetParts)
		{
			dynamic wf = TryGet<dynamic>(() => SxWF.getActive(), null);
			dynamic parts = TryGet<dynamic>(() => wf?.getPartList(), null);
			if (parts != null)
			{
				List<object> expandedParts = new List<object>();
				// An array result is flattened and a single object is wrapped, so both go through
				// one loop; non-SxEntPart items are skipped.
				if (parts.GetType().IsArray)
				{
					foreach (dynamic item in parts)
					{
						expandedParts.Add(item);
					}
				}
				else
				{
					expandedParts.Add(parts);
				}
				foreach (object obj in expandedParts)
				{
					SxEntPart part = obj as SxEntPart;
					if (part != null)
					{
						// Appends without clearing or checking duplicates.
						targetParts.Add(part);
					}
				}
			}
		}
	}
}
