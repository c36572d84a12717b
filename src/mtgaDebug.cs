/*
 * Supplies debug-only hooks that force the fatal-error path. Any flavor other than Live, VIP or
 * Stage counts as debug, and the two handlers raise different exception types, so either generic
 * fatal handling or the MSI error layout follows.
 */
using System;

namespace MTGALauncher
{
    public static class mtgaDebug
    {
        public static bool isDebug
        {
            get
            {
                // Comparison is exact and case-sensitive; an empty or unknown flavor counts as
                // debug.
                if (mtgaGlobal.Flavor == "Live" || mtgaGlobal.Flavor == "VIP" || mtgaGlobal.Flavor == "Stage")
                {
                    return false;
                }
                else
                    return true;
            }
        } 
      

        // ESC is a hack to cause a fatal error
        public static void HandleEsc()
        {
            if (isDebug == true)
            {
                DebugException ex = new DebugException();
                mtgaGlobal.InvokeFatalError(ex);
            }
        }

        public static void HandleTilde()
        {
            if (isDebug == true)
            {
                MSIRunningException ex = new MSIRunningException();
                mtgaGlobal.InvokeFatalError(ex);
            }
        }
    }

    class DebugException : Exception
    {
        public DebugException() { }
    }
}
