using System.Reflection;
using EnvDTE;
using Microsoft.VisualStudio.CommandBars;

namespace VSSpeeder.Utils
{
    /// <summary>
    /// Describes one add-in command together with the toolbar and menu buttons that show it. The
    /// buttons stay null until something outside this class assigns them, and every method here
    /// checks for that.
    /// </summary>
    public class CommandWithButton
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public string Tooltip { get; set; }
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

        public CommandWithButton(string name, string text, string tooltip, int faceId, string addToToolbarName, string addToMenuName, string shortCutKey)
        {
            Name = name;
            Caption = text;
            Tooltip = tooltip;
            FaceId = faceId;
            AddToToolbarName = addToToolbarName;
            AddToMenuName = addToMenuName;
            ShortCutKey = shortCutKey;
        }

        public void Delete()
        {
            if (ToolbarButton != null)
                ToolbarButton.Delete(Missing.Value);
            if (MenuButton != null)
                MenuButton.Delete(Missing.Value);
        }

        /// <summary>
        /// Toggling visibility off and on makes the toolbar redraw the button, for example after
        /// its caption changes.
        /// </summary>
        public void Refresh()
        {
            if (ToolbarButton != null)
            {
                ToolbarButton.Visible = false;
                ToolbarButton.Visible = true;
            }
        }

        /// <summary>
        /// The new caption is kept even when no button exists yet, so a button created later can
        /// use it.
        /// </summary>
        internal void ChangeCaption(string newCaption)
        {
            Caption = newCaption;
            if (ToolbarButton != null)
                ToolbarButton.Caption = newCaption;
            if (MenuButton != null)
                MenuButton.Caption = newCaption;
        }
    }
}
