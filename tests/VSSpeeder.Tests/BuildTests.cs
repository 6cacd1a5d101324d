using System.IO;
using System.Linq;
using RalviNor.VSTools.VSSpeeder.BuildRunner;
using VSSpeeder.Properties;
using Xunit;

namespace VSSpeeder.Tests
{
    /// <summary>
    /// Being in the "IDE" collection gives this class the shared IdeFixture, and xunit never runs
    /// its tests in parallel with other tests of that collection.
    /// </summary>
    [Collection("IDE")]
    public class ParallelBuildTests
    {
        private readonly IdeFixture _fixture;

        public ParallelBuildTests(IdeFixture fixture)
        {
            _fixture = fixture;
            // xunit builds a new instance for every test, so this runs before each test and undoes
            // IdeBuildTests setting the flag to false.
            Settings.Default.ForceParallelBuilds = true;
        }

        private string Program
        {
            // This is the full path of the App project's source in the temporary copy; the error
            // list and View.NextError are compared against it.
            get { return Path.Combine(_fixture.SampleDirectory, "App", "Program.cs"); }
        }

        [Fact]
        public void A_build_runs_msbuild_and_fills_the_pane_the_status_bar_and_the_error_list()
        {
            var ide = _fixture.Ide;
            // Only status bar messages shown after this count belong to this build, hence the Skip
            // below.
            var statusShown = ide.StatusBar.Shown.Count;
            _fixture.Run("Build.BuildSolution");

            var pane = ide.Pane("Build").Text;
            // The parallel build starts the pane over with these two lines.
            Assert.StartsWith("Starting parallel build ...\r\nBuild log file: \r\n", pane);
            Assert.Contains("(1,1): msbuild /m \"Sample.sln\"", pane);
            Assert.Contains("Program.cs(8,48): error CS0103", pane);
            Assert.Contains("Program.cs(7,13): warning CS0219", pane);
            Assert.Contains("Build finished. Build time:", pane);
            // The sample holds two projects, App and Lib, so progress is reported against 2.
            Assert.Contains("Parallel build ... 1/2", ide.StatusBar.Shown.Skip(statusShown));

            var tasks = ide.ErrorList;
            // The sample gives exactly one error and then one warning, in the order msbuild prints
            // them.
            Assert.Equal(2, tasks.Count);
            Assert.Equal(Program, tasks[0].Document);
            Assert.Equal(new[] { 8, 48 }, new[] { tasks[0].Line, tasks[0].Column });
            // The description keeps the space that follows "CS0103:" in msbuild's line.
            Assert.Equal(" The name 'greeting' does not exist in the current context", tasks[0].Text);
            Assert.Equal(Microsoft.VisualStudio.Shell.TaskErrorCategory.Warning, tasks[1].ErrorCategory);
            Assert.Equal(new[] { 7, 13 }, new[] { tasks[1].Line, tasks[1].Column });
            // HierarchyItem is the Dispatch wrapper that the solution's GetProjectOfUniqueName
            // hands out for a ProjectEntry; unwrapping it shows which project the task belongs to.
            Assert.All(tasks, t => Assert.Equal("App", ((VisualStudio.ProjectEntry)VisualStudio.Dispatch.Unwrap(t.HierarchyItem)).Name));
        }

        [Fact]
        public void Next_error_opens_the_first_error_at_its_line_and_column()
        {
            var ide = _fixture.Ide;
            // xunit fixes no order among tests, so the error list may still be empty here; a build
            // fills it.
            if (ide.ErrorList.Count == 0)
                _fixture.Run("Build.BuildSolution");
            var first = ide.ErrorList[0];
            _fixture.Run("View.NextError");
            Assert.Equal(Program, ide.ActiveDocument.FullName);
            Assert.Equal(new[] { first.Line, first.Column }, new[] { ide.ActiveDocument.Line, ide.ActiveDocument.Column });
        }

        [Fact]
        public void A_second_build_while_one_runs_is_refused()
        {
            var ide = _fixture.Ide;
            // Without WaitUntilIdle the first build is still running when the second command
            // comes; _fixture.Run then waits for both.
            ide.Run("Build.BuildSolution");
            var again = _fixture.Run("Build.BuildSolution");
            var pane = ide.Pane("Build").Text;
            Assert.Contains("Already building. Please stop the current build before starting a new build ...", again);
            // A single log-file line shows that the second build never started.
            Assert.Single(pane.Split('\n'), l => l.StartsWith("Build log file:"));
            Assert.Contains("Build finished.", pane);
        }

        [Fact]
        public void Cancel_kills_msbuild_and_the_build_finishes()
        {
            var ide = _fixture.Ide;
            ide.Run("Build.BuildSolution");
            // The pause lets msbuild start first, because while no parallel build runs the cancel
            // command is refused.
            System.Threading.Thread.Sleep(500);
            var cancel = _fixture.Run("VSSpeeder.Connect.CancelParallelBuilds");
            // The log echoes each command that runs as "> name".
            Assert.Contains("> VSSpeeder.Connect.CancelParallelBuilds", cancel);
            var pane = ide.Pane("Build").Text;
            Assert.Contains("Cancel build ...", pane);
            // No "Name -> path" line means that no project finished before msbuild was killed.
            Assert.DoesNotContain(" -> ", pane);
            Assert.Contains("Build finished.", pane);
        }

        [Fact]
        public void Without_msbuild_the_build_fails_in_the_pane_and_finishes()
        {
            var msbuild = MSBuildRunner.MsBuild;
            // MsBuild is static, so this path that does not exist makes every build fail until the
            // finally block restores it for the later tests.
            MSBuildRunner.MsBuild = Path.Combine(_fixture.SampleDirectory, "no-msbuild");
            try
            {
                _fixture.Run("Build.BuildSolution");
            }
            finally
            {
                MSBuildRunner.MsBuild = msbuild;
            }
            var pane = _fixture.Ide.Pane("Build").Text;
            Assert.Contains("no-msbuild", pane);
            Assert.Contains("Build finished.", pane);
        }

        [Fact]
        public void Debug_start_builds_in_parallel_then_starts_again_and_runs_the_program()
        {
            var ide = _fixture.Ide;
            var source = File.ReadAllText(Program);
            // Replacing the undefined name removes the CS0103 error, so the build succeeds and the
            // program can run; the finally block restores the source for the other tests.
            File.WriteAllText(Program, source.Replace("+ greeting", "+ \"world\""));
            try
            {
                var log = _fixture.Run("Debug.Start");
                var pane = ide.Pane("Build").Text;
                // The command is echoed twice because Debug.Start runs once more after the
                // parallel build; the IDE's own build line also comes before the parallel build
                // starts.
                Assert.Equal(2, log.Split('\n').Count(l => l == "> Debug.Start"));
                // The pane text is the failure message, so a failing run shows what was built.
                Assert.True(pane.IndexOf("------ Build started: Project: App") < pane.IndexOf("Starting parallel build ..."), pane);
                Assert.Contains("App -> ", pane.Substring(pane.IndexOf("Starting parallel build ...")));
                Assert.Contains("Hello from App: world", ide.Pane("Debug").Text);
            }
            finally
            {
                File.WriteAllText(Program, source);
            }
        }

        [Fact]
        public void Clean_runs_as_the_ide_own_operation_and_the_next_build_is_parallel()
        {
            var ide = _fixture.Ide;
            // Cleaning keeps the IDE's per-project output rather than going through the parallel
            // build.
            _fixture.Run("Build.CleanSolution");
            Assert.StartsWith("------ Build started: Project: App", ide.Pane("Build").Text);
            Assert.Contains("------ Build started: Project: Lib", ide.Pane("Build").Text);
            _fixture.Run("Build.BuildSolution");
            // The next build starts the pane over with the parallel header, so cleaning did not
            // turn the parallel path off.
            Assert.StartsWith("Starting parallel build ...", ide.Pane("Build").Text);
        }
    }

    [Collection("IDE")]
    public class IdeBuildTests
    {
        private readonly IdeFixture _fixture;

        public IdeBuildTests(IdeFixture fixture)
        {
            _fixture = fixture;
            Settings.Default.ForceParallelBuilds = false;
        }

        [Fact]
        public void A_failed_project_stops_the_build_and_the_summary_shows_its_errors()
        {
            var ide = _fixture.Ide;
            // Settings.Default is shared static state; the next test sets this back to true in its
            // finally block.
            Settings.Default.StopBuildOnFirstFailure = true;
            _fixture.Run("Build.BuildSolution");
            var lines = ide.Pane("Build").Text.Split(new[] { "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains("Project failed to build. Stopping the build process ...", lines);
            // App fails on the sample's CS0103 and is built before Lib, so Lib is reported as
            // skipped.
            Assert.Contains("------ Skipped Build: Project: Lib, Configuration: Debug Any CPU ------", lines);
            Assert.StartsWith("Build time:", lines.Last());

            // Splitting with None keeps empty entries, so the blank line after App's single error
            // can be checked at index 2.
            var summary = ide.Pane("Simplified Build").Text.Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            Assert.Equal(">>> App 1 errors, 1 warnings -> ", summary[0]);
            Assert.Contains("): error CS0103: The name 'greeting' does not exist in the current context", summary[1]);
            Assert.Equal("", summary[2]);
        }

        [Fact]
        public void Without_stop_on_failure_every_project_is_built()
        {
            var ide = _fixture.Ide;
            Settings.Default.StopBuildOnFirstFailure = false;
            try
            {
                _fixture.Run("Build.BuildSolution");
            }
            finally
            {
                // This is put back so that the other tests find the flag true again.
                Settings.Default.StopBuildOnFirstFailure = true;
            }
            Assert.Contains("------ Build started: Project: Lib, Configuration: Debug Any CPU ------", ide.Pane("Build").Text);
            Assert.DoesNotContain("Project failed to build.", ide.Pane("Build").Text);
        }

        [Fact]
        public void Opening_the_solution_stops_the_designers_from_monitoring_the_build()
        {
            // Once the solution is open the designers' automatic toolbox filling is off, so they
            // no longer follow the build.
            Assert.Equal(false, _fixture.Ide.Options["WindowsFormsDesigner/General/AutoToolboxPopulate"].Value);
        }
    }
}
