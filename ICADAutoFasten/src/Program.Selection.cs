/*
 * Reads the entities currently selected through sxnet.SxSys and returns them as a flat list,
 * logging how long the read and the flattening take. GetCurrentSelectionEntitiesWithRetry calls
 * the single read repeatedly, sleeping between tries, until it gets a non-empty list or runs out
 * of attempts. NormalizeSelectedEntity unwraps one selected item to its ent member when it has
 * one. TryGet underlies both the read and the unwrap, turning any exception into a fallback value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ICADAutoFasten
{
    public partial class Program
    {
        /// <summary>
        /// The bare catch takes every exception, including dynamic binding failures, so a missing
        /// member and a failed call both give defaultValue.
        /// </summary>
        private static T TryGet<T>(Func<T> action, T defaultValue = default)
        {
            try
            {
                return action();
            }
            catch
            {
                return defaultValue;
            }
        }

        private static List<object> GetCurrentSelectionEntities(int attempt = 0)
        {
            var sw = Stopwatch.StartNew();
            // A thrown call and a null result both end up as null and take the same empty-list
            // path below.
            dynamic rawSelected = TryGet(() => sxnet.SxSys.getEntList(0), null);
            LogElapsed(attempt > 0 ? $"selection.getEntList attempt={attempt}" : "selection.getEntList", sw);
            var selectedEntities = new List<object>();
            if (rawSelected == null)
            {
                Console.WriteLine(attempt > 0 ? $"[INFO] selection attempt={attempt}: rawSelected is null" : "[INFO] selection: rawSelected is null");
                return selectedEntities;
            }

            var normalizeSw = Stopwatch.StartNew();
            // An array result is flattened item by item, and any other non-null result becomes a
            // one-item list.
            if (rawSelected.GetType().IsArray)
            {
                foreach (dynamic item in (IEnumerable)rawSelected)
                {
                    selectedEntities.Add(item);
                }
            }
            else
            {
                selectedEntities.Add(rawSelected);
            }
            LogElapsed(attempt > 0 ? $"selection.normalize array attempt={attempt}" : "selection.normalize array", normalizeSw);
            Console.WriteLine(attempt > 0 ? $"[INFO] selection attempt={attempt}: count={selectedEntities.Count}" : $"[INFO] selection count={selectedEntities.Count}");
            return selectedEntities;
        }

        private static List<object> GetCurrentSelectionEntitiesWithRetry(int maxAttempts = 6, int delayMs = 150)
        {
            List<object> latest = null;
            // With the defaults this makes up to 6 reads and 5 sleeps of 150 ms, which is at most
            // 750 ms of waiting.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                latest = GetCurrentSelectionEntities(attempt);
                if (latest.Count > 0)
                {
                    return latest;
                }

                if (attempt < maxAttempts)
                {
                    Console.WriteLine($"[TIME] selection.retry sleep attempt={attempt}: {delayMs} ms");
                    Thread.Sleep(delayMs);
                }
            }

            // latest stays null only when maxAttempts is below 1. Otherwise this returns the last,
            // empty, result.
            return latest ?? new List<object>();
        }

        private static dynamic NormalizeSelectedEntity(dynamic selected)
        {
            if (selected == null)
            {
                return null;
            }

            // Falls back to the item itself when ent is missing, throws, or is null.
            return TryGet(() => selected.ent, null) ?? selected;
        }
    }
}
