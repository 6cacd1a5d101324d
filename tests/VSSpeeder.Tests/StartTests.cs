using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSSpeeder.Tests
{
    public class StartTests
    {
        /// <summary>Runs the IDE stand-in with no solution on the given commands, and gives what it printed.</summary>
        private static string Devenv(string commands)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(IdeFixture.Here, "devenv.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var devenv = Process.Start(info))
            {
                devenv.StandardInput.Write(commands);
                // Closing standard input ends the IDE's command loop, so it exits; the output is
                // read to the end before waiting, so the child never blocks on a full pipe.
                devenv.StandardInput.Close();
                var output = devenv.StandardOutput.ReadToEnd();
                // A process that does not exit within 60 seconds fails the test.
                Assert.True(devenv.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void Without_a_solution_the_toggle_is_refused_and_exiting_removes_the_buttons()
        {
            var output = Devenv("VSSpeeder.Connect.EnableParallelBuilds\n");
            Assert.Contains("Command refused: VSSpeeder.Connect.EnableParallelBuilds is not available", output);
            foreach (var button in new[] { "[Debug] - Parallel Build", "[Build] - Parallel Build", "[Debug] - Cancel Parallel Build",
                                           "[Build] - Cancel Parallel Build", "[Debug] - Parallel Build Settings", "[Tools] - Parallel Build Settings" })
                Assert.Contains(button + "\n", output);
        }

        [Fact]
        public void Reloaded_in_the_add_in_manager_the_add_in_connects_again()
        {
            var output = Devenv("Tools.AddinManager\nVSSpeeder.Connect.EnableParallelBuilds\n");
            // Only the output after the add-in manager command is checked, so the buttons added
            // there show that the add-in connected again.
            var reloaded = output.Substring(output.IndexOf("> Tools.AddinManager"));
            Assert.Contains("[Debug] + Parallel Build\n", reloaded);
            // The toggle is still refused once the add-in has reconnected, since no solution is
            // open.
            Assert.Contains("Command refused: VSSpeeder.Connect.EnableParallelBuilds is not available", reloaded);
        }
    }
}
