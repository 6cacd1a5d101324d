/*
 * Registers one add-in command in the IDE and attaches buttons for it to a named toolbar and a
 * top-level menu, using the values given to the constructor. Initialize must run before the other
 * methods do anything: Delete removes both controls, Refresh toggles the toolbar button, and
 * ChangeCaption updates the stored caption along with both buttons.
 */
using System;
using System.Reflection;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.CommandBars;

namespace VSSpeeder.Utils
{
    /// <summary>
    /// Describes one add-in command together with the toolbar and menu buttons that show it. The
    /// buttons stay null until Initialize creates them, and every method here checks for that.
    /// </summary>
    public class CommandWithButton
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public string Tooltip { get; set; }
        /// <summary>
        /// Icon id handed to AddNamedCommand2 when the command is created.
        /// </summary>
        public int FaceId { get; set; }
        public string AddToToolbarName { get; set; }
        public string AddToMenuName { get; set; }
        public string ShortCutKey { get; set; }

        public Command Command { get; private set; }

        public CommandBarButton ToolbarButton
        {
            get;
            private set;
        }

        public CommandBarButton MenuButton
        {
            get; private set;
        }

        public CommandWithButton(string name, string caption, string tooltip, int faceId, string addToToolbarName, string addToMenuName, string shortCutKey)
        {
            Name = name;
            Caption = caption;
            Tooltip = tooltip;
            FaceId = faceId;
            AddToToolbarName = addToToolbarName;
            AddToMenuName = addToMenuName;
            ShortCutKey = shortCutKey;
        }

        /// <summary>
        /// Takes the command from the IDE where it persists from an earlier session, else creates
        /// it, then puts a button for it on the toolbar and in the menu.
        /// </summary>
        public void Initialize(DTE2 applicationObject, AddIn addInInstance)
        {
            try
            {
                // The full command name is ProgID plus "." plus Name; Commands.Item throws
                // ArgumentException when no such command exists, and that is the signal to create
                // it below.
                Command = applicationObject.Commands.Item(addInInstance.ProgID + "." + Name, -1);
            }
            catch (ArgumentException)
            {
                // No context GUIDs are passed for the new command.
                object[] contextGuids = new object[] { };
                Command = ((Commands2)applicationObject.Commands).AddNamedCommand2(addInInstance, Name, Caption, Tooltip, true, FaceId, ref contextGuids,
                    (int)vsCommandStatus.vsCommandStatusSupported + (int)vsCommandStatus.vsCommandStatusEnabled,
                    (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
                // The key binding is applied only when the command is newly created; an existing
                // command keeps the bindings it already has.
                if (ShortCutKey != null)
                    Command.Bindings = new object[] { ShortCutKey };
            }

            var commandBars = (CommandBars)applicationObject.CommandBars;
            // Position 1 puts the button first on the toolbar named by AddToToolbarName.
            ToolbarButton = (CommandBarButton)Command.AddControl(commandBars[AddToToolbarName], 1);
            // AddToMenuName must name a popup on the top-level "MenuBar"; anything else fails this
            // cast.
            var menu = (CommandBarPopup)commandBars["MenuBar"].Controls[AddToMenuName];
            MenuButton = (CommandBarButton)Command.AddControl(menu.CommandBar, 1);
        }

        public void Delete()
        {
            if (ToolbarButton != null)
                ToolbarButton.Delete(Missing.Value);
            if (MenuButton != null)
                MenuButton.Delete(Missing.Value);
        }

        public void Refresh()
        {
            if (ToolbarButton != null)
            {
                ToolbarButton.Visible = false;
                // Hiding and then showing the button leaves it visible whatever its state was
                // before.
                ToolbarButton.Visible = true;
            }
        }

        internal void ChangeCaption(string newCaption)
        {
            // The stored caption changes even before Initialize, so a command created later with
            // AddNamedCommand2 takes the new text.
            Caption = newCaption;
            if (ToolbarButton != null)
                ToolbarButton.Caption = newCaption;
            if (MenuButton != null)
                MenuButton.Caption = newCaption;
        }
    }
}
