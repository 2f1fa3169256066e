/*
 * Calls detach then destroy on each item and hands any exception to report. Destroy runs even if
 * detach throws, later items still run, and a null list does nothing.
 */
using System;
using System.Collections.Generic;

namespace MineKnuckle;

internal static class LuckyCleanup {
    internal static void Batch<T>(IList<T> objects, Action<T> detach, Action<T> destroy, Action<Exception> report) {
        if (objects == null) return;
        foreach (var value in objects) {
            try { detach(value); } catch (Exception exception) { report(exception); }
            finally {
                try { destroy(value); } catch (Exception exception) { report(exception); }
            }
        }
    }
}
