/*
 * Runs the SlientAppRestart executable under mono in a temporary folder and watches it through a
 * marker script that appends to trace.txt. With a name no process has, the target starts. While a
 * process with that name runs, the tool waits and then starts the target once. Without arguments
 * it prints a message and starts nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AccessControl.Tests
{
    public class SlientAppRestartTests
    {
        // Runs SlientAppRestart.exe under mono as a user runs it, in the folder of the program it restarts.
        private static string Run(string folder, string arguments)
        {
            // The tool runs with the scripts' folder as working directory, so the relative -e path
            // and trace.txt resolve there.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SlientAppRestart.exe");
            File.Copy(exe, Path.Combine(folder, "SlientAppRestart.exe"), true);
            var start = new ProcessStartInfo("mono", "SlientAppRestart.exe " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Reading output to the end before waiting keeps a full pipe from blocking the
                // child, and the 30 s wait must succeed.
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                return output;
            }
        }

        private static string NewFolderWithMarkerScript()
        {
            string folder = Path.Combine(Path.GetTempPath(), "restart" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The script appends, so each start adds one "started" line to trace.txt.
            File.WriteAllText(Path.Combine(folder, "marker.sh"), "#!/bin/sh\necho started >> trace.txt\n");
            Process.Start("chmod", "+x " + Path.Combine(folder, "marker.sh")).WaitForExit();
            return folder;
        }

        // The marker script writes trace.txt once started; waits up to 5 s for it.
        private static string WaitForTrace(string folder)
        {
            string trace = Path.Combine(folder, "trace.txt");
            // Polls up to 50 times at 100 ms and returns the path whether or not the file
            // appeared, leaving the check to the caller.
            for (int i = 0; i < 50 && !File.Exists(trace); i++)
            {
                Thread.Sleep(100);
            }
            return trace;
        }

        [Fact]
        public void StartsTheProgramOnceNoProcessHasTheName()
        {
            string folder = NewFolderWithMarkerScript();
            File.Copy(Path.Combine(folder, "marker.sh"), Path.Combine(folder, "re-start.sh"));
            Process.Start("chmod", "+x " + Path.Combine(folder, "re-start.sh")).WaitForExit();

            string output = Run(folder, "-n No-Process/Has-This-Name -e re-start.sh");

            Assert.Contains("Waiting for No-Process/Has-This-Name to close...", output);
            string trace = WaitForTrace(folder);
            Assert.True(File.Exists(trace));
        }

        [Fact]
        public void WaitsWhileAProcessHasTheNameThenStartsTheProgramOnce()
        {
            string folder = NewFolderWithMarkerScript();
            string name = "hold" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // A copy of /bin/sleep under a random name gives a process with a known, unique name
            // that lives for the 3 seconds passed below.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            Process.Start("chmod", "+x " + Path.Combine(folder, name)).WaitForExit();

            using (Process running = Process.Start(Path.Combine(folder, name), "3"))
            {
                Run(folder, $"-n {name} -e marker.sh");

                // Run returns only after the tool exits, so the sleeper having exited by then
                // shows the tool waited for it.
                Assert.True(running.HasExited);
            }
            string trace = WaitForTrace(folder);
            // The pause lets any second start reach trace.txt before exactly one line is required.
            Thread.Sleep(300);
            Assert.Equal(new[] { "started" }, File.ReadAllLines(trace));
        }

        [Fact]
        public void WithoutArgumentsPrintsTheMessageAndStartsNothing()
        {
            string folder = NewFolderWithMarkerScript();

            string output = Run(folder, "");

            Assert.Equal("No Application Name and/or Executable argument found.", output.Trim());
            Thread.Sleep(300);
            Assert.False(File.Exists(Path.Combine(folder, "trace.txt")));
        }
    }
}
