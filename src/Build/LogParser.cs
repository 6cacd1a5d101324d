/*
 * Turns build output text into display messages and error-list tasks, one line at a time.
 * ProcessOutput counts each line containing " -> " as a processed project and adds it to a running
 * total kept across calls. Lines with ": error " or ": warning " become OutputTask records holding
 * the file, line, column, message and project. Their file paths are resolved against the folder of
 * the project file named in trailing square brackets. OutputResult carries both lists together
 * with the running project count.
 */
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace VSSpeeder.Build
{
    public class OutputTask
    {
        public TaskErrorCategory TaskErrorCategory { get; set; }
        public vsTaskPriority TaskPriority { get; set; }
        public string Category { get; set; }
        public vsTaskIcon TaskIcon { get; set; }
        public string FileName { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Description { get; set; }
        public string Project { get; set; }
    }

    public class OutputResult
    {
        public OutputResult()
        {
            Messages = new List<string>();
            Tasks = new List<OutputTask>();
        }
        public int ProcessedProjects { get; set; }
        public List<string> Messages { get; set; }
        public List<OutputTask> Tasks { get; set; }
    }

    public class LogParser
    {
        /// <summary>
        /// Never reset here, so each OutputResult reports the total across every ProcessOutput call
        /// made on this instance.
        /// </summary>
        public int TotalProcessedProjects { get; set; }

        public OutputResult ProcessOutput(string text)
        {
            OutputResult outputResult = new OutputResult();

            if (string.IsNullOrEmpty(text))
                return outputResult;
            
            // Splitting on '\n' alone leaves a '\r' on CRLF lines, which the TrimEnd below strips.
            var lines = text.Split(new char[] { '\n' });

            foreach (var currentLine in lines)
            {
                var line = currentLine.TrimEnd();
                
                // A line such as "Lib -> bin\Lib.dll" counts as one processed project.
                if (line.Contains(" -> "))
                {
                    outputResult.Messages.Add(line);
                    TotalProcessedProjects++;
                }
                else if (line.Contains(": error ") || line.Contains(": warning "))
                {
                    var category = TaskErrorCategory.Error;
                    var searchToken = ": error ";
                    // A line that holds both tokens is classed as a warning, because this check
                    // runs second.
                    if (line.Contains(": warning "))
                    {
                        searchToken = ": warning ";
                        category = TaskErrorCategory.Warning;
                    }

                    outputResult.Messages.Add(line);

                    var fileName = "";

                    var lineNo = 0;
                    var columnNo = 0;
                    // Only a parenthesis before the error token marks a location; one in the message,
                    // such as "source(s)", does not.
                    if (line.UpTo(searchToken).Contains("("))
                    {
                        fileName = line.UpTo("(");
                        // For "a.cs(12,5): error ..." this gives lineNo 12. A non-numeric value
                        // inside the location's parentheses makes int.Parse throw.
                        lineNo = int.Parse(line.After("(").UpTo(","));
                        columnNo = int.Parse(line.After(",").UpTo(")"));
                    }
                    else
                    {
                        // Without a location, as in "CSC : error CS2001: ...", the text before the
                        // token is trimmed and becomes the file name, here "CSC".
                        fileName = line.UpTo(searchToken).TrimEnd();
                    }

                    // The last '[' starts the project suffix; a '[' at index 0 fails the > 0 test
                    // and is treated as no project.
                    var projectIdx = line.LastIndexOf("[");

                    var message = "";
                    var projectFileName = "";
                    if (projectIdx > 0)
                    {
                        // For "a.cs(12,5): error CS0103: Name missing [C:\p\App.csproj]", cutting
                        // before " [" and then taking text after ": error " and after ":" leaves "
                        // Name missing", leading space included. If no ':' follows the token,
                        // After returns null and so does the message.
                        message = line.Substring(0, projectIdx - 1).After(searchToken).After(":");
                        // In that example this yields "C:\p\App.csproj".
                        projectFileName = line.Substring(projectIdx + 1).UpTo("]");
                    }
                    else
                    {
                        message = line.After(searchToken).After(":");
                    }

                    // Empty when no project was found, so the task's FileName is then empty rather
                    // than the bare name parsed above.
                    var fileNameToEvaluate = GetFullPathFileName(projectFileName, fileName);

                    var outputTask = new OutputTask
                    {
                        TaskErrorCategory = category,
                        Category = "Error",
                        Description = message,
                        FileName = fileNameToEvaluate,
                        Line = lineNo,
                        Column = columnNo,
                        TaskIcon = vsTaskIcon.vsTaskIconCompile,
                        TaskPriority = vsTaskPriority.vsTaskPriorityHigh,
                        Project = projectFileName
                    };

                    outputResult.Tasks.Add(outputTask);
                }
            }

            outputResult.ProcessedProjects = TotalProcessedProjects;
            return outputResult;
        }

        private static string GetFullPathFileName(string projectFile, string fileName)
        {
            if (string.IsNullOrEmpty(projectFile))
                return string.Empty;

            // "C:\p\App.csproj" with "a.cs" gives "C:\p\a.cs"; a rooted file name replaces the
            // folder, as Path.Combine does.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(projectFile), fileName);
        }
    }
}
