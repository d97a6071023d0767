using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace PMThreadMonitor
{

    /// <summary>
    /// Polls processes with a given name and prints, once per period, how many of their threads
    /// used no cycles since the previous check, out of how many were checked.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// WriteOutput reuses this builder for every block and clears it after each one; only the
        /// monitor thread writes through it.
        /// </summary>
        private static StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Maps process id to a table of thread id and the cycle count from the last check. Entries
        /// stay across checks, which is what lets a thread be compared with its previous count.
        /// </summary>
        private static Dictionary<int, Dictionary<int, ulong>> pthreads = new Dictionary<int, Dictionary<int, ulong>>();
        /// <summary>
        /// Milliseconds between checks, as passed to Thread.Sleep; 10000 is ten seconds.
        /// </summary>
        private static int frequency = 10000;
        private static string processName = "ProzessMgr";

        private static void Main(string[] args)
        {
            // Arguments are taken only as a pair (frequency, process name); any other count leaves
            // both defaults.
            if (args != null && args.Length == 2)
            {
                // An unparsable frequency is thrown out of Main, so the program ends with the
                // message on standard error and a non-zero exit code.
                if (!int.TryParse(args[0].Trim(), out int parsedFrequency))
                    throw new Exception("Failed to parse frequency parameter: " + args[0]);
                frequency = parsedFrequency;
                // Used with GetProcessesByName, which expects the name without extension.
                processName = args[1].Trim();
            }

            //Start a thread to check running processes for waiting threads.
            //The interrupt from Main ends in Monitor's Thread.Sleep: catch it here so the thread ends quietly.
            ThreadStart ts = () => { try { Monitor(); } catch (ThreadInterruptedException) { } };
            // A foreground thread, so the process lives until Monitor ends, even after Main
            // returns.
            Thread t = new Thread(ts);
            t.Start();
            // Blocks until Enter or end of input ends monitoring.
            Console.ReadLine();

            //Gracefully interrupt the free running thread
            t.Interrupt();
        }

        /// <summary>
        /// Runs one check per period forever; every check prints exactly one block, holding either
        /// counts or an error message.
        /// </summary>
        private static void Monitor()
        {

            // The basic idea behind observing threads is to continuously check if threads are running or waiting. 
            // Where waiting means, they are not taking any further cycles.
            // Observing threads is a heuristic...
            //

            while (true)
            {
                try
                {

                    //To check a process, we do not need more information than that it exists in the running processes.
                    //    .NET provides access to the threads of a process through Process (System.Diagnostics.Process)
                    //
                    Process[] processes = Process.GetProcessesByName(processName);
                    if (processes.Length >= 1)
                    {

                        //To find out if a thread is waiting and therefore not taking any cycles we compare the cycle time of the thread
                        //    as reported by Windows (QueryThreadCycleTime).
                        //

                        StringBuilder sb = new StringBuilder();
                        int waitingThreadCount = 0;
                        int totalThreads = 0;

                        foreach (Process process in processes)
                        {
                            // A process seen for the first time gets an empty table, so its
                            // threads start with a baseline.
                            Dictionary<int, ulong> localThreads = pthreads.ContainsKey(process.Id) ? pthreads[process.Id] : null;
                            if (localThreads == null)
                            {
                                localThreads = new Dictionary<int, ulong>();
                                pthreads[process.Id] = localThreads;
                            }

                            foreach (ProcessThread pt in process.Threads)
                            {
                                //Threads with a "void" start address are not shown.
                                //
                                if (pt.StartAddress == IntPtr.Zero)
                                {
                                    continue;
                                }

                                //We are not interested in reporting on _expected_ waiting threads, which are threads showing in .NET the state Wait _and_ the WaitReason EventPairLow.
                                //
                                if (pt.ThreadState == System.Diagnostics.ThreadState.Wait && pt.WaitReason == ThreadWaitReason.EventPairLow)
                                {
                                    continue;
                                }

                                IntPtr handle = NativeMethods.OpenThread(NativeMethods.ThreadAccess.QUERY_INFORMATION, false, (uint)pt.Id);

                                //A thread that has ended since the enumeration, or that we may not open, has no handle: skip it, not the whole check.
                                //
                                if (handle == IntPtr.Zero)
                                {
                                    continue;
                                }

                                ulong threadTime = NativeMethods.GetThreadCycles(handle);

                                // The total only counts threads that passed the filters above and
                                // could be opened.
                                totalThreads++;
                                // A new thread only records its baseline and is not counted as
                                // waiting on this check, so it needs two checks. Example: 5000
                                // cycles at one check and 5000 at the next counts it as waiting
                                // once.
                                if (!localThreads.ContainsKey(pt.Id))
                                {
                                    localThreads.Add(pt.Id, threadTime);
                                }
                                else
                                {
                                    ulong oldThreadTime = localThreads[pt.Id];
                                    localThreads[pt.Id] = threadTime;

                                    if (oldThreadTime == threadTime)
                                    {
                                        waitingThreadCount++;
                                    }
                                }
                            }
                        }

                        //Found the waiting threads. Reporting them now...
                        if (waitingThreadCount == 0 && pthreads.Count == 0) //if we didn't find any threads, report "-2,-2".
                        {
                            WriteOutput("-2,-2");
                        }
                        else
                        {
                            // Example: 3 waiting out of 17 checked prints "3,17".
                            sb.Append(waitingThreadCount).Append(",").Append(totalThreads);
                            WriteOutput(sb.ToString());
                        }
                    }
                    else if (processes.Length == 0)
                    {
                        // When no process has the name, the check reports "0,0", not an error.
                        WriteOutput("0,0");
                    }

                }
                catch (Exception ex)
                {
                    // Any failure in a check is printed in place of the counts, and the loop goes
                    // on after the sleep.
                    WriteOutput(ex.Message);
                }
                finally
                {
                    //Go to sleep before running the next check. Frequency can be changed through passing a command line parameter.
                    Thread.Sleep(frequency);
                }
            }
        }



        /// <summary>
        /// Each block is four lines: "-START-", the output, "-END-", and an empty line, because
        /// WriteLine adds a newline after the builder's own.
        /// </summary>
        private static void WriteOutput(string output)
        {
            sb.Append("-START-").AppendLine();
            sb.Append(output).AppendLine();
            sb.Append("-END-").AppendLine();
            Console.WriteLine(sb.ToString());
            sb.Clear();
        }
    }
}
