/*
 * Tests LogParser and the Inner string helper directly, without the IDE. ProcessOutput takes a
 * chunk of msbuild output and turns its error and warning lines into tasks and messages, and its
 * count of finished projects keeps adding up across calls on the same parser.
 */
using Microsoft.VisualStudio.Shell;
using VSSpeeder.Build;
using Xunit;

namespace VSSpeeder.Tests
{
    public class LogParserTests
    {
        [Fact]
        public void Errors_and_warnings_become_tasks_with_their_place_and_project()
        {
            // Only the four error and warning lines become messages; the indented plain line does
            // not.
            var result = new LogParser().ProcessOutput(
                "src/A.cs(12,5): error CS0103: The name 'x' does not exist [/p/App/App.csproj]\r\n" +
                "src/B.cs(3,17): warning CS0219: The variable 'y' is unused [/p/App/App.csproj]\r\n" +
                "CSC : error CS2001: Source file missing\r\n" +
                "/p/App/App.csproj : error NU1101: Unable to find package X. No packages exist with this id in source(s): nuget.org [/p/App.sln]\r\n" +
                "  Build started\r\n");

            Assert.Equal(4, result.Messages.Count);
            var error = result.Tasks[0];
            Assert.Equal(TaskErrorCategory.Error, error.TaskErrorCategory);
            // The file path is relative to the folder of the project named in brackets, so
            // "/p/App" is joined with "src/A.cs".
            Assert.Equal(System.IO.Path.Combine("/p/App", "src/A.cs"), error.FileName);
            Assert.Equal(12, error.Line);
            Assert.Equal(5, error.Column);
            // The description keeps the space that follows the code's colon and drops the
            // bracketed project.
            Assert.Equal(" The name 'x' does not exist", error.Description);
            Assert.Equal("/p/App/App.csproj", error.Project);
            var warning = result.Tasks[1];
            Assert.Equal(TaskErrorCategory.Warning, warning.TaskErrorCategory);
            Assert.Equal(3, warning.Line);
            Assert.Equal(17, warning.Column);
            // Without parentheses nor project the task has no place and no file to open.
            var bare = result.Tasks[2];
            Assert.Equal(0, bare.Line);
            Assert.Equal(string.Empty, bare.FileName);
            Assert.Equal(" Source file missing", bare.Description);
            // A parenthesis in the message is no location.
            var restore = result.Tasks[3];
            Assert.Equal(0, restore.Line);
            Assert.Equal("/p/App/App.csproj", restore.FileName);
            Assert.Equal(" Unable to find package X. No packages exist with this id in source(s): nuget.org", restore.Description);
        }

        [Fact]
        public void Inner_throws_when_the_start_marker_is_missing()
        {
            // Inner gives the text between the two markers.
            Assert.Equal("b", "a[b]c".Inner("[", "]"));
            // With no start marker Inner throws rather than returning any text.
            Assert.Throws<System.ArgumentOutOfRangeException>(() => "a]b".Inner("[", "]"));
        }

        [Fact]
        public void Finished_projects_add_up_over_chunks()
        {
            var parser = new LogParser();
            // Each "Name -> path" line counts as one finished project.
            Assert.Equal(1, parser.ProcessOutput("  Lib -> /p/Lib.dll\n").ProcessedProjects);
            var second = parser.ProcessOutput("  App -> /p/App.dll\n  Other -> /p/Other.dll\n");
            // The count adds up over chunks, 1 plus 2 making 3, while Messages holds only the
            // second chunk's lines.
            Assert.Equal(3, second.ProcessedProjects);
            Assert.Equal(new[] { "  App -> /p/App.dll", "  Other -> /p/Other.dll" }, second.Messages);
        }
    }
}
