namespace InternalInstantMessenger
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Diagnostics;

    using log4net;

    /// <summary>
    /// Class providing support for memory management.
    /// </summary>
    /// <remarks>
    /// Class provides the underlying mechanisms for effective memory 
    /// management within the application.
    /// </remarks>
    public class MemoryManagement
    {
        /// <summary>
        /// Logger for the class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Call this method to flush applications memory after 
        /// Form is closed and disposed.
        /// </summary>
        public static void FlushMemory() 
        {
            // Any exception inside the flush is caught here, so FlushMemory never passes a failure
            // back to the caller.
            try
            {
                // GetTotalMemory(false) reads the managed heap without forcing a collection, and
                // the integer division truncates; 1,500,000 bytes logs as 1464 KB.
                log.Debug(string.Format("Memory used before clean up called {0} KB",GC.GetTotalMemory(false)/1024));
                
                // Trigger garbage collection.
                GC.WaitForPendingFinalizers();
                GC.Collect();    
                
                // Dump WorkingSet if on WinXP.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    // Passing -1 for both sizes asks Windows to trim this process's working set as
                    // far as it can. The platform check admits every NT-based Windows, not one
                    // release.
                    using (Process current = Process.GetCurrentProcess())
                    {
                        SetProcessWorkingSetSize(current.Handle,-1,-1);
                    }
                } 
                // This figure covers only the managed heap, so trimming the working set does not
                // lower it.
                log.Debug(string.Format("Memory used after clean up called {0} KB",GC.GetTotalMemory(false)/1024));               
            }
            catch(Exception error)
            {
                error.ToString();
            }
        }

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int SetProcessWorkingSetSize(IntPtr process, int minimumWorkingSetSize, int maximumWorkingSetSize);
    }
}
