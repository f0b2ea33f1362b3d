using System.Collections.Generic;
using sxnet;

namespace ICADAutoFasten
{
	public partial class Program
	{
		/// <summary>
		/// Each lookup falls back to a placeholder, so a description is always returned.
		/// </summary>
		private static string DescribeSelectedEntity(dynamic selected)
		{
			dynamic entity = Program.NormalizeSelectedEntity(selected);
			bool flag = entity == null;
			string result;
			if (flag)
			{
				result = "null";
			}
			else
			{
				string type = Program.TryGet<dynamic>(() => entity.GetType().FullName, "(unknown)");
				dynamic inf = Program.TryGet<dynamic>(() => entity.getInf(), null);
				string kind = (inf != null) ? Program.TryGet<dynamic>(() => inf.kind.ToString(), "?") : "?";
				// A missing or unconvertible ID becomes 0, so 0 also means "no id"; it is the same
				// fallback GetEntityId returns for a null entity.
				long id = Program.TryGet<dynamic>(() => (long)entity.ID, 0L);
				result = string.Format("type={0}, kind={1}, id={2}", type, kind, id);
			}
			return result;
		}

		private static long GetEntityId(dynamic entity)
		{
			entity = Program.NormalizeSelectedEntity(entity);
			bool flag = entity == null;
			long result;
			if (flag)
			{
				result = 0L;
			}
			else
			{
				result = Program.TryGet<dynamic>(() => (long)entity.ID, 0L);
			}
			return result;
		}

		private static void AddAllParts(List<SxEntPart> targetParts)
		{
			dynamic wf = Program.TryGet<dynamic>(() => SxWF.getActive(), null);
			dynamic parts = Program.TryGet<dynamic>(() => wf?.getPartList(), null);
			bool flag = parts == null;
			if (!flag)
			{
				List<object> expandedParts = new List<object>();
				// getPartList may return an array or a single object; both are flattened into one
				// list so the type filter below handles them the same way.
				bool flag2 = parts.GetType().IsArray;
				if (flag2)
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
					// Entries that are not SxEntPart are skipped silently, so targetParts only
					// ever gains parts and stays unchanged when no workspace is active.
					SxEntPart part = obj as SxEntPart;
					bool flag3 = part != null;
					if (flag3)
					{
						targetParts.Add(part);
					}
				}
			}
		}
	}
}
