/*
 * Puts build diagnostics into the IDE error list under a provider of its own. The constructor
 * creates an ErrorListProvider that uses this class as its service provider, which passes each
 * request to Package.GetGlobalService. AddErrors turns each OutputTask into an ErrorTask that is
 * linked to its project and can navigate to its line, and records it so that Clear removes only
 * the tasks added here.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSSpeeder.Build;

namespace VSSpeeder.Utils
{
    public class ErrorProvider : IServiceProvider
    {
        private readonly SolutionEventsListener _eventsListener;
        public ErrorListProvider _errorListProvider;
        /// <summary>
        /// Holds every task AddErrors added, so Clear can remove them without touching tasks from
        /// other providers.
        /// </summary>
        public List<ErrorTask> _registeredTasks = new List<ErrorTask>();

        public ErrorProvider(SolutionEventsListener eventsListener)
        {
            _eventsListener = eventsListener;
            _errorListProvider = new ErrorListProvider(this);
            _errorListProvider.ProviderName = "Parallel Builds";
            // Fixed GUID that identifies this provider to the error list.
            _errorListProvider.ProviderGuid = new Guid("A357201A-2AEF-4438-80B5-A97DD079232B");
            // Brings the error list into view as soon as the provider exists.
            _errorListProvider.Show();
        }

        public object GetService(Type serviceType)
        {
            return Package.GetGlobalService(serviceType);
        }

        public void AddErrors(List<OutputTask> tasks)
        {
            var solution = (IVsSolution)GetService(typeof(IVsSolution));
            uint projectsCount;
            string[] projectFiles = null;

            if (tasks.Count > 0)
            {
                // The first call passes 0 and null only to learn the project count; the second
                // fills an array of that size. Both are skipped when there are no tasks.
                solution.GetProjectFilesInSolution((uint)__VSGETPROJFILESFLAGS.GPFF_SKIPUNLOADEDPROJECTS, 0, null, out projectsCount);
                projectFiles = new string[projectsCount];
                solution.GetProjectFilesInSolution((uint)__VSGETPROJFILESFLAGS.GPFF_SKIPUNLOADEDPROJECTS, projectsCount, projectFiles, out projectsCount);
            }

            foreach (var outputTask in tasks)
            {
                IVsHierarchy hierarchyPrj = null;
                // OutputTask.Project is looked up as the project's unique name in the solution.
                solution.GetProjectOfUniqueName(outputTask.Project, out hierarchyPrj);

                var error = new ErrorTask()
                                    {
                                        ErrorCategory = outputTask.TaskErrorCategory,
                                        Document = outputTask.FileName,
                                        Line = outputTask.Line,
                                        Column = outputTask.Column,
                                        Text = outputTask.Description,
                                        HierarchyItem = hierarchyPrj
                                    };

                // Each task gets its own handler, so a double-click opens that task's file.
                error.Navigate += error_Navigate;
                _registeredTasks.Add(error);
                _errorListProvider.Tasks.Add(error);
            }
        }

        private void error_Navigate(object sender, EventArgs e)
        {
            var tsk = sender as ErrorTask;  
            // Opens the task's document in the code view at the task's position.
            _errorListProvider.Navigate(tsk, new Guid(EnvDTE.Constants.vsViewKindCode));
        }

        /// <summary>
        /// Removes every task this provider added since the last call.
        /// </summary>
        public void Clear()
        {
            foreach (var task in _registeredTasks)
            {
                _errorListProvider.Tasks.Remove(task);
            }
            // The list is emptied after removal, so a second Clear in a row removes nothing.
            _registeredTasks.Clear();
        }

    }
}
