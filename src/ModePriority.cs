/*
 * Raises the game process's scheduling priority to AboveNormal on Windows, only from Normal,
 * BelowNormal or Idle, and remembers the original. Apply acts once until Restore clears its flags.
 * Restore reverts only a change this class made, and only if the priority is still AboveNormal.
 */
using System;
namespace TheFinalQuota
{
    public static class ModePriority
    {
        private static bool checkedPriority, changed;
        private static System.Diagnostics.ProcessPriorityClass original;
        public static bool Checked => checkedPriority;
        public static void Apply(Action<string> log)
        {
            if (checkedPriority) return;
            checkedPriority = true;
            // Other platforms are marked as checked but left unchanged.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            try
            {
                using var self = System.Diagnostics.Process.GetCurrentProcess();
                original = self.PriorityClass;
                if (original is System.Diagnostics.ProcessPriorityClass.Normal or System.Diagnostics.ProcessPriorityClass.BelowNormal or System.Diagnostics.ProcessPriorityClass.Idle)
                { self.PriorityClass = System.Diagnostics.ProcessPriorityClass.AboveNormal; changed = true; log("TFQ game scheduling priority set to AboveNormal; other processes are unchanged."); }
            }
            catch (Exception exception) { log("TFQ process priority unchanged: " + exception.Message); }
        }
        public static void Restore()
        {
            if (changed)
            {
                try {
                    using var self = System.Diagnostics.Process.GetCurrentProcess();
                    // A priority changed elsewhere since Apply is left as it is.
                    if (self.PriorityClass == System.Diagnostics.ProcessPriorityClass.AboveNormal)
                        self.PriorityClass = original;
                } catch { }
            }
            // Resetting both flags lets the next Apply run again.
            changed = false;
            checkedPriority = false;
        }
    }
}
