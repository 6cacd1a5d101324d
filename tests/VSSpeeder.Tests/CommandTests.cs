/*
 * Checks the add-in's three commands through the shared IDE: the toolbar and menu buttons and the
 * key binding each one gets, the toggle's status and caption following ForceParallelBuilds, the
 * cancel command being refused while no parallel build runs, and the settings dialog. The dialog
 * is modal, so that test runs the command on a worker task and reaches the form only through
 * ide.OnUi.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using EnvDTE;
using VSSpeeder.Properties;
using Xunit;

namespace VSSpeeder.Tests
{
    [Collection("IDE")]
    public class CommandTests
    {
        private readonly IdeFixture _fixture;

        public CommandTests(IdeFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Loading_creates_the_three_commands_with_a_toolbar_and_a_menu_button_each()
        {
            var ide = _fixture.Ide;
            // Zip pairs each command with the menu that holds its second button: the enable and
            // cancel commands sit under Build and the settings command under Tools; every one also
            // has a button on the Debug toolbar.
            foreach (var menu in new[] { "Build", "Build", "Tools" }.Zip(new[] { "EnableParallelBuilds", "CancelParallelBuilds", "Settings" }, (m, c) => new { m, c }))
            {
                var command = ide.Application.Commands.Item("VSSpeeder.Connect." + menu.c, -1);
                Assert.Single(ide.CommandBars["Debug"].Buttons, b => b.Command == command);
                Assert.Single(ide.CommandBars["MenuBar"][menu.m].Buttons, b => b.Command == command);
            }
            // Only the cancel command gets a shortcut, Ctrl+Break in the global scope; the toggle
            // has no bindings at all.
            Assert.Equal(new object[] { "Global::Ctrl+Break" }, ide.Application.Commands.Item("VSSpeeder.Connect.CancelParallelBuilds", -1).Bindings);
            Assert.Null(ide.Application.Commands.Item("VSSpeeder.Connect.EnableParallelBuilds", -1).Bindings);
        }

        [Fact]
        public void The_toggle_shows_the_setting_and_flips_it()
        {
            const string toggle = "VSSpeeder.Connect.EnableParallelBuilds";
            var ide = _fixture.Ide;
            Settings.Default.ForceParallelBuilds = true;
            // While the flag is on, the status includes Latched; after the flag is turned off,
            // Ninched takes its place.
            Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusLatched,
                         ide.QueryStatus(toggle));

            _fixture.Run(toggle);
            Assert.False(Settings.Default.ForceParallelBuilds);
            Assert.Equal(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusNinched,
                         ide.QueryStatus(toggle));
            // The caption names what a click would do: Enable while the flag is off and Disable
            // while it is on.
            Assert.All(ide.CommandBars["Debug"].Buttons.Where(b => b.Command.Name == toggle), b => Assert.Equal("Enable Parallel Builds", b.Caption));

            _fixture.Run(toggle);
            Assert.True(Settings.Default.ForceParallelBuilds);
            Assert.All(ide.CommandBars["Debug"].Buttons.Where(b => b.Command.Name == toggle), b => Assert.Equal("Disable Parallel Builds", b.Caption));
        }

        [Fact]
        public void Cancel_is_refused_while_no_parallel_build_runs()
        {
            // The IDE asks for the command's status first and logs the refusal instead of running
            // the command.
            Assert.Contains("Command refused: VSSpeeder.Connect.CancelParallelBuilds is not available", _fixture.Run("VSSpeeder.Connect.CancelParallelBuilds"));
        }

        [Fact]
        public void The_settings_command_opens_the_dialog_whose_checkboxes_change_the_settings()
        {
            var ide = _fixture.Ide;
            Settings.Default.StopBuildOnFirstFailure = true;
            // Run blocks until the modal dialog closes, so it runs on another task while WaitFor
            // polls for up to 30 seconds.
            var shown = Task.Run(() => ide.Run("VSSpeeder.Connect.Settings"));
            Form dialog = null;
            IdeFixture.WaitFor(() =>
            {
                // OpenForms and the dialog's controls belong to the UI thread, so they are read
                // and changed through OnUi.
                ide.OnUi(() => dialog = System.Windows.Forms.Application.OpenForms.OfType<VSSpeedSettings>().FirstOrDefault());
                return dialog != null;
            });
            try
            {
                ide.OnUi(() => ((CheckBox)dialog.Controls["chkStopBuildOnFailure"]).Checked = false);
                // The setting changes as soon as the checkbox is cleared, before OK is pressed.
                Assert.False(Settings.Default.StopBuildOnFirstFailure);
            }
            finally
            {
                // Closing the dialog even after a failure lets the pending Run finish, so later
                // tests in the shared IDE are not left waiting behind an open modal dialog.
                ide.OnUi(() => ((Button)dialog.Controls["btnOk"]).PerformClick());
                Assert.True(shown.Wait(10000));
                Settings.Default.StopBuildOnFirstFailure = true;
            }
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
        }
    }
}
