// Stand-in for the Visual Studio SDK's Microsoft.VisualStudio.Shell: the error list's provider and
// tasks, with only what the add-in and the IDE stand-in call.
using System;
using System.Collections.ObjectModel;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.Shell
{
    public enum TaskErrorCategory
    {
        Error,
        Warning,
        Message
    }

    public class ErrorTask
    {
        public TaskErrorCategory ErrorCategory { get; set; }
        public string Document { get; set; }
        public int Line { get; set; }
        public int Column { get; set; }
        public string Text { get; set; }
        public IVsHierarchy HierarchyItem { get; set; }

        public event EventHandler Navigate;

        /// <summary>What the IDE calls when the user opens the task in the error list.</summary>
        public void Open()
        {
            Navigate?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ErrorListProvider
    {
        /// <summary>The providers whose tasks the IDE's error list shows.</summary>
        public static readonly ObservableCollection<ErrorListProvider> Shown = new ObservableCollection<ErrorListProvider>();

        private readonly IServiceProvider _provider;

        public ErrorListProvider(IServiceProvider provider)
        {
            _provider = provider;
            Tasks = new ObservableCollection<ErrorTask>();
        }

        public string ProviderName { get; set; }
        public Guid ProviderGuid { get; set; }
        public ObservableCollection<ErrorTask> Tasks { get; private set; }

        public void Show()
        {
            if (!Shown.Contains(this))
                Shown.Add(this);
        }

        /// <summary>Opens the task's document at its line and column.</summary>
        public bool Navigate(ErrorTask task, Guid logicalView)
        {
            var dte = _provider.GetService(typeof(SDTE)) as DTE;
            if (dte == null || string.IsNullOrEmpty(task.Document))
                return false;
            dte.ItemOperations.OpenFile(task.Document, logicalView.ToString("B"));
            ((TextSelection)dte.ActiveDocument.Selection).MoveToLineAndOffset(task.Line, task.Column, false);
            return true;
        }
    }
}
