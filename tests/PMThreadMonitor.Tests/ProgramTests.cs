/*
 * Runs PMThreadMonitor as a child process through the dotnet host and checks its stdout, stderr
 * and exit code. Start passes the frequency and the process name as its two arguments, with all
 * three streams redirected. Each test reads lines through ReadLine, which fails with a
 * TimeoutException after 30 seconds instead of hanging, and calls Stop in a finally block so no
 * child outlives the test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PMThreadMonitor.Tests
{
    // Starts PMThreadMonitor as its own process, the way a user does, and reads what it prints.
    public class ProgramTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        private static Process Start(string frequency, string processName)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The monitor's dll is looked up in the test's own output folder, so it must be built
            // there.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PMThreadMonitor.dll"));
            info.ArgumentList.Add(frequency);
            info.ArgumentList.Add(processName);
            return Process.Start(info);
        }

        private static void Stop(Process process)
        {
            // Kill(true) also ends any processes the monitor started, and the HasExited check
            // skips it for a child that already finished.
            if (!process.HasExited)
            {
                process.Kill(true);
            }
            process.Dispose();
        }

        private static Task<string> ReadLine(Process process)
        {
            return process.StandardOutput.ReadLineAsync().WaitAsync(Timeout);
        }

        [Fact]
        public async Task MonitoringANameThatNoProcessHasPrintsZeroBlocks()
        {
            Process process = Start("100", "pmthreadmonitor_no_such_process");
            try
            {
                // Two passes show that the block repeats on each tick rather than printing once.
                // With no matching process, the count line is 0,0 and a blank line follows -END-.
                for (int block = 0; block < 2; block++)
                {
                    Assert.Equal("-START-", await ReadLine(process));
                    Assert.Equal("0,0", await ReadLine(process));
                    Assert.Equal("-END-", await ReadLine(process));
                    Assert.Equal("", await ReadLine(process));
                }
            }
            finally
            {
                Stop(process);
            }
        }

        [Fact]
        public async Task EnterStopsTheProgramQuietly()
        {
            Process process = Start("100", "pmthreadmonitor_no_such_process");
            try
            {
                Assert.Equal("-START-", await ReadLine(process));
                process.StandardInput.WriteLine();
                // Standard error is read to its end before waiting for exit, so the child cannot
                // block on a full stderr pipe.
                string error = await process.StandardError.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(5));
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(0, process.ExitCode);
                Assert.Equal("", error);
            }
            finally
            {
                Stop(process);
            }
        }

        [Fact]
        public async Task AnUnparsableFrequencyEndsTheProgramWithAnError()
        {
            Process process = Start("abc", "pmthreadmonitor_no_such_process");
            try
            {
                string error = await process.StandardError.ReadToEndAsync().WaitAsync(Timeout);
                await process.WaitForExitAsync().WaitAsync(Timeout);
                Assert.NotEqual(0, process.ExitCode);
                Assert.Contains("Failed to parse frequency parameter: abc", error);
            }
            finally
            {
                Stop(process);
            }
        }
    }
}
