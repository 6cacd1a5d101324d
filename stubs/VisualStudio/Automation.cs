// Part of the IDE stand-in (not Visual Studio): the plain objects that the add-in is handed through
// Dispatch as the IDE's automation interfaces, with only the members that the add-in and the Shell
// stand-in call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell.Interop;

namespace VisualStudio
{
    public static class Lookup
    {
        /// <summary>The first item that matches; with none, ArgumentException, as in the IDE.</summary>
        public static T Find<T>(this IEnumerable<T> items, Func<T, bool> match, string missing) where T : class
        {
            var item = items.FirstOrDefault(match);
            if (item == null)
                throw new ArgumentException(missing);
            return item;
        }
    }

    public class Application
    {
        private readonly Ide _ide;

        public Application(Ide ide)
        {
            _ide = ide;
            Commands = new CommandTable(ide);
        }

        public Application DTE { get { return this; } }
        public Window MainWindow { get { return new Window { HWnd = _ide.MainForm.Handle }; } }
        public SolutionFile Solution { get { return _ide.Solution; } }
        public ToolWindowSet ToolWindows { get { return new ToolWindowSet { OutputWindow = _ide.Output }; } }
        public StatusBarArea StatusBar { get { return _ide.StatusBar; } }
        public CommandTable Commands { get; private set; }
        public EventSet Events { get { return _ide.Events; } }
        public Bar CommandBars { get { return _ide.CommandBars; } }
        public ItemOperationSet ItemOperations { get { return new ItemOperationSet { Ide = _ide }; } }
        public Document ActiveDocument { get { return _ide.ActiveDocument; } }

        /// <summary>
        /// commandArgs is ignored, unlike the IDE, which passes it to the command.
        /// </summary>
        public void ExecuteCommand(string commandName, string commandArgs)
        {
            _ide.ExecuteCommand(commandName);
        }

        public PropertySet get_Properties(string category, string page)
        {
            return new PropertySet { Ide = _ide, Prefix = category + "/" + page + "/" };
        }

        /// <summary>The OLE service provider: each service is found by its GUID.</summary>
        public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
        {
            ppvObject = IntPtr.Zero;
            object service;
            // Only three services are served and riid is ignored, handing back IUnknown, where the
            // IDE serves many and returns the interface that riid names.
            if (guidService == typeof(SVsSolution).GUID)
                service = Dispatch.As<IVsSolution>(_ide.Solution);
            else if (guidService == typeof(SVsSolutionBuildManager).GUID)
                service = Dispatch.As<IVsSolutionBuildManager>(_ide.Solution);
            else if (guidService == typeof(SDTE).GUID)
                service = Dispatch.As<DTE>(this);
            else
                return unchecked((int)0x80004002);
            ppvObject = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(service);
            return 0;
        }
    }

    public class Window
    {
        public IntPtr HWnd { get; set; }
    }

    public class ToolWindowSet
    {
        public OutputWindowArea OutputWindow { get; set; }
    }

    public class OutputWindowArea
    {
        public OutputWindowArea(Ide ide)
        {
            OutputWindowPanes = new PaneList { Ide = ide };
        }

        public PaneList OutputWindowPanes { get; private set; }
    }

    public class PaneList
    {
        public Ide Ide;
        public readonly List<Pane> Panes = new List<Pane>();

        public Pane Item(object index)
        {
            // Only a name works; the IDE also takes a one-based position, which fails the string
            // cast here.
            return Panes.Find(p => p.Name == (string)index, "No output pane " + index);
        }

        public Pane Add(string name)
        {
            var pane = new Pane { Ide = Ide, Name = name };
            Panes.Add(pane);
            return pane;
        }
    }

    /// <summary>An Output window pane: its text is echoed as it is written.</summary>
    public class Pane
    {
        public Ide Ide;
        public string Name;
        private readonly StringBuilder _text = new StringBuilder();

        public string Text
        {
            get { lock (_text) return _text.ToString(); }
        }

        public void OutputString(string text)
        {
            lock (_text)
            {
                // Unlike a real pane, each write is also echoed to the log, naming the pane only
                // at a line start: in pane Build, "a" then "b\r\n" echo "[Build] ab".
                var lineStart = _text.Length == 0 || _text[_text.Length - 1] == '\n';
                _text.Append(text);
                Ide.Echo((lineStart ? "[" + Name + "] " : "") + text.Replace("\r\n", "\n"), !lineStart);
            }
        }

        public void Clear()
        {
            lock (_text) _text.Clear();
        }

        public TextBuffer TextDocument { get { return new TextBuffer { Selection = new Selection { Pane = this } }; } }
    }

    public class TextBuffer
    {
        public Selection Selection { get; set; }
    }

    /// <summary>A selection in a pane (SelectAll, Text) or in an open document (MoveToLineAndOffset).</summary>
    public class Selection
    {
        public Pane Pane;
        public Document Document;
        private string _text = "";

        public void SelectAll()
        {
            _text = Pane.Text;
        }

        public string Text { get { return _text; } }

        /// <summary>
        /// extend is ignored, where the IDE would extend the selection when it is true.
        /// </summary>
        public void MoveToLineAndOffset(int line, int offset, bool extend)
        {
            Document.Line = line;
            Document.Column = offset;
            Document.Ide.Echo("Caret in " + Document.FullName + " at line " + line + ", column " + offset);
        }
    }

    public class Document
    {
        public Ide Ide;
        public string FullName { get; set; }
        public int Line;
        public int Column;
        public Selection Selection { get { return new Selection { Document = this }; } }
    }

    public class ItemOperationSet
    {
        public Ide Ide;

        /// <summary>
        /// viewKind is ignored and an empty Window is returned, not the opened file's window.
        /// </summary>
        public Window OpenFile(string fileName, string viewKind)
        {
            if (!System.IO.File.Exists(fileName))
                throw new ArgumentException("No file " + fileName);
            Ide.ActiveDocument = new Document { Ide = Ide, FullName = fileName };
            Ide.Echo("Opened " + fileName);
            return new Window();
        }
    }

    public class StatusBarArea
    {
        public Ide Ide;
        public readonly List<string> Shown = new List<string>();
        public bool InProgress { get; private set; }

        public void Progress(bool inProgress, string label, int amountCompleted, int total)
        {
            InProgress = inProgress;
            var text = inProgress ? label + " " + amountCompleted + "/" + total : label;
            lock (Shown) Shown.Add(text);
            Ide.Echo("[Status bar] " + text);
        }
    }

    public class PropertySet
    {
        public Ide Ide;
        public string Prefix;

        public Option Item(object index)
        {
            Option option;
            if (!Ide.Options.TryGetValue(Prefix + index, out option))
                throw new ArgumentException("No option " + Prefix + index);
            return option;
        }
    }

    public class Option
    {
        private readonly Ide _ide;
        private readonly string _name;
        private object _value;

        public Option(Ide ide, string name, object value)
        {
            _ide = ide;
            _name = name;
            _value = value;
        }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                _ide.Echo("Option " + _name + " = " + value);
            }
        }
    }

    public class AddInEntry
    {
        public string ProgID { get; set; }
        public object Object { get; set; }
    }

    public class CommandEntry
    {
        public string Name;
        public string ButtonText;
        public AddInEntry AddIn;
        public string Guid { get; set; }
        public int ID { get; set; }
        public object Bindings { get; set; }

        /// <summary>
        /// position is ignored: the button is always appended, unlike the IDE.
        /// </summary>
        public CommandButton AddControl(object owner, int position)
        {
            var bar = (Bar)owner;
            var button = new CommandButton { Bar = bar, Command = this };
            bar.Buttons.Add(button);
            bar.Ide.Echo("[" + bar.Name + "] + " + button.Caption);
            return button;
        }
    }

    public class CommandTable
    {
        private static readonly string BuiltIn = "{6E1A0C1D-5AC1-4B48-A0C5-2D8A1F2A7F10}";
        private readonly Ide _ide;
        public readonly List<CommandEntry> All = new List<CommandEntry>();

        public CommandTable(Ide ide)
        {
            _ide = ide;
            foreach (var name in new[] { "Build.BuildSolution", "Build.CleanSolution", "Debug.Start", "Debug.StartWithoutDebugging",
                                         "File.SaveAll", "Tools.AddinManager", "View.ErrorList", "View.NextError" })
                All.Add(new CommandEntry { Name = name, Guid = BuiltIn, ID = All.Count + 1 });
        }

        public CommandEntry Item(object index, int id)
        {
            // id is ignored and only a name is accepted; the IDE also finds commands by GUID with
            // ID.
            return All.Find(c => c.Name == (string)index, "No command " + index);
        }

        public CommandEntry AddNamedCommand2(AddInEntry addInInstance, string name, string buttonText, string tooltip, bool msoButton,
            object bitmap, ref object[] contextUIGUIDs, int vsCommandStatusValue, int commandStyleFlags, vsCommandControlType controlType)
        {
            // Only the first three arguments are used, all added commands share one GUID, and a
            // repeated name is added again where the IDE throws ArgumentException.
            var command = new CommandEntry
            {
                Name = addInInstance.ProgID + "." + name, ButtonText = buttonText, AddIn = addInInstance,
                Guid = "{7C3B2E55-1F0A-4D6B-9E2C-3B8F6A1D0E42}", ID = All.Count + 1
            };
            All.Add(command);
            _ide.Echo("Command added: " + command.Name);
            return command;
        }
    }

    public class EventSet
    {
        public readonly List<CommandEventSource> Sources = new List<CommandEventSource>();

        public CommandEventSource get_CommandEvents(string guid, int id)
        {
            var source = new CommandEventSource { Guid = guid, ID = id };
            Sources.Add(source);
            return source;
        }
    }

    public class CommandEventSource
    {
        public string Guid;
        public int ID;
        /// <summary>
        /// Only BeforeExecute exists, with null custom arguments; the IDE also raises AfterExecute.
        /// </summary>
        public event _dispCommandEvents_BeforeExecuteEventHandler BeforeExecute;

        public void RaiseBeforeExecute(ref bool cancelDefault)
        {
            BeforeExecute?.Invoke(Guid, ID, null, null, ref cancelDefault);
        }
    }

    /// <summary>
    /// The command bars, a toolbar, the menu bar or a menu: what the indexer finds by name are the
    /// command bars' bars, or the menu bar's menus.
    /// </summary>
    public class Bar
    {
        public Ide Ide;
        public string Name;
        public readonly List<Bar> Popups = new List<Bar>();
        public readonly List<CommandButton> Buttons = new List<CommandButton>();

        public Bar Controls { get { return this; } }
        public Bar CommandBar { get { return this; } }

        public Bar this[object index]
        {
            get { return Popups.Find(b => b.Name == (string)index, "No command bar " + index); }
        }
    }

    public class CommandButton
    {
        public Bar Bar;
        public CommandEntry Command;
        private string _caption;

        public string Caption
        {
            get { return _caption ?? Command.ButtonText; }
            set
            {
                _caption = value;
                Bar.Ide.Echo("[" + Bar.Name + "] " + Command.Name + " shows \"" + value + "\"");
            }
        }

        public bool Visible { get; set; } = true;

        public void Delete(object temporary = null)
        {
            Bar.Buttons.Remove(this);
            Bar.Ide.Echo("[" + Bar.Name + "] - " + Caption);
        }
    }
}
