/*
 * Reads a thread's CPU cycle count through kernel32. A caller opens a handle by thread id with
 * OpenThread and hands it to GetThreadCycles, which queries the count and then closes the handle
 * whether or not the query worked, so the caller must not use or close that handle again.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PMThreadMonitor
{
    /// <summary>
    /// The class provides NativeMethods to observe the state of other processes and its threads.
    /// </summary>
    internal static class NativeMethods
    {
        /// MS Thread Access Rights
        [Flags]
        public enum ThreadAccess : int
        {
            TERMINATE = (0x0001),
            SUSPEND_RESUME = (0x0002),
            GET_CONTEXT = (0x0008),
            SET_CONTEXT = (0x0010),
            SET_INFORMATION = (0x0020),
            QUERY_INFORMATION = (0x0040),
            SET_THREAD_TOKEN = (0x0080),
            IMPERSONATE = (0x0100),
            DIRECT_IMPERSONATION = (0x0200)
        }


        public enum ThreadInfoClass : int
        {
            /// <summary>
            /// Query or set the start address of a thread.
            /// </summary>
            ThreadQuerySetWin32StartAddress = 9
        }

        [DllImport("kernel32.dll", EntryPoint = "QueryThreadCycleTime", SetLastError = true)]
        private static extern bool QueryThreadCycleTime(IntPtr hThread, out UInt64 cycles);

        /// <summary>
        /// Returns IntPtr.Zero on failure, so callers check for that before passing the handle on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenThread(ThreadAccess dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        public static ulong GetThreadCycles(IntPtr ptr)
        {
            ulong cycles;
            try
            {
                // The parameterless Win32Exception reads the last Win32 error, which SetLastError
                // = true keeps for it.
                if (!QueryThreadCycleTime(ptr, out cycles)) throw new Win32Exception();
            }
            finally
            {
                // Closing in finally releases the handle even when the query throws.
                CloseHandle(ptr);
            }
            return cycles;
        }
    }
}
