using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VSSpeeder.Tests
{
    public class StartTests
    {
        [Fact]
        public void Without_a_solution_the_toggle_is_refused_and_exiting_removes_the_buttons()
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(IdeFixture.Here, "devenv.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var devenv = Process.Start(info))
            {
                devenv.StandardInput.WriteLine("VSSpeeder.Connect.EnableParallelBuilds");
                devenv.StandardInput.Close();
                var output = devenv.StandardOutput.ReadToEnd();
                Assert.True(devenv.WaitForExit(60000));

                Assert.Contains("Command refused: VSSpeeder.Connect.EnableParallelBuilds is not available", output);
                foreach (var button in new[] { "[Debug] - Parallel Build", "[Build] - Parallel Build", "[Debug] - Cancel Parallel Build",
                                               "[Build] - Cancel Parallel Build", "[Debug] - Parallel Build Settings", "[Tools] - Parallel Build Settings" })
                    Assert.Contains(button + "\n", output);
            }
        }
    }
}
