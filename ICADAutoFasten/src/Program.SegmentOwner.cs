using System;
using System.Collections.Generic;
using sxnet;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// Returns the first part in the active workflow's part list holding a segment whose ID
        /// equals targetSeg's, else null; a null targetSeg is dereferenced only once a segment is
        /// found, and that exception is caught, giving null.
        /// </summary>
        private static SxEntPart FindPartContainingSeg(SxEntSeg targetSeg)
        {
                                        try
                                        {
                                            var wf = TryGet(() => SxWF.getActive());
                                            // Late binding resolves getPartList at run time; a
                                            // null wf gives a null node.
                                            dynamic partsNode = TryGet(() => wf != null ? ((dynamic)wf).getPartList() : null);
                                            if (partsNode == null) return null;

                                            var parts = new List<dynamic>();
                                            // The part list may be an array or a single object;
                                            // both become one list so a single loop handles them.
                                            if (partsNode.GetType().IsArray)
                                            {
                                                foreach (dynamic item in (System.Collections.IEnumerable)partsNode)
                                                    parts.Add(item);
                                            }
                                            else
                                            {
                                                parts.Add(partsNode);
                                            }

                                            foreach (object item in parts)
                                            {
                                                // Items that are not SxEntPart are skipped.
                                                var part = item as SxEntPart;
                                                if (part == null) continue;

                                                // Several getter names are tried in turn because the
                                                // part may expose segments under any of them; each
                                                // non-null list is scanned before the next getter is
                                                // tried.
                                                foreach (var fn in new Func<object>[] {
                                                    () => ((dynamic)part).getInfSegList(),
                                                    () => ((dynamic)part).getEntSegList(),
                                                    () => ((dynamic)part).getSegList(),
                                                    () => ((dynamic)part).getEntList(),
                                                })
                                                {
                                                    dynamic listObj = TryGet(fn);
                                                    if (listObj == null) continue;

                                                    foreach (object s in (System.Collections.IEnumerable)listObj)
                                                    {
                                                        // Matching is by ID, not by reference, so a
                                                        // different object for the same segment still
                                                        // matches.
                                                        if (s is SxEntSeg seg && seg.ID == targetSeg.ID)
                                                            return part;
                                                    }
                                                }
                                            }
                                        }
                                            catch { /* best-effort */ }
            // Reached when no segment matched or when an exception was swallowed above.
            return null;
        }

    }
}
