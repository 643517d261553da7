/*
 * Asks the user once, in a modal WinForms dialog, whether to upgrade data, and shows a busy
 * message while an accepted upgrade runs. TryShowMigrationMessage shows the dialog on the
 * control's thread, records the answer, and keeps the displayer that received the busy message.
 * HideMigrationInProgressMessage, also called by Dispose, closes that message. One lock guards the
 * asked flag and the stored displayer.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib
{
    public interface IWinFormColourTheme
    {
        Color BackColor { get; }
        Color ForeColor { get; }
    }

    public sealed class MigrationDialog : IDisposable
    {
        private readonly object _lock = new object();
        private bool _asked;
        private IMessageDisplayer _inProgressDisplayer;

        public bool IsMigrationConfirmed { get; private set; }

        public Task TryShowMigrationMessage(IMessageDisplayer messageDisplayer, IWinFormColourTheme colourTheme, Control parent, IInvokableComponent<Control> invokable)
        {
            lock (_lock)
            {
                // Only the first call shows the dialog; later calls keep the first answer, even a
                // refusal, and return at once.
                if (!_asked)
                {
                    _asked = true;
                    Func<bool> ask = () => Ask(colourTheme, parent);
                    // The lock is held while the dialog is open, so concurrent callers wait until
                    // the first answer is known.
                    IsMigrationConfirmed = invokable.InvokeRequired ? (bool)invokable.Invoke(ask) : ask();
                    if (IsMigrationConfirmed)
                    {
                        _inProgressDisplayer = messageDisplayer;
                        messageDisplayer.ShowBusyMessage("Upgrading data", "Your data is being upgraded to the current version. Please wait...", false);
                    }
                }
            }
            // All the work is done synchronously, so the task is already complete.
            return Task.CompletedTask;
        }

        private static bool Ask(IWinFormColourTheme colourTheme, Control parent)
        {
            using (var form = new Form
            {
                Text = "Upgrade required",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(380, 110),
            })
            {
                // A null theme keeps the form's default colours.
                form.BackColor = colourTheme?.BackColor ?? form.BackColor;
                form.ForeColor = colourTheme?.ForeColor ?? form.ForeColor;
                var upgrade = new Button { Text = "Upgrade", DialogResult = DialogResult.Yes, Location = new Point(200, 72) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.No, Location = new Point(290, 72) };
                form.Controls.Add(new Label { Text = "This data was saved by an older version and must be upgraded before it can be opened. Upgrade it now?", Location = new Point(12, 12), Size = new Size(356, 50) });
                form.Controls.Add(upgrade);
                form.Controls.Add(cancel);
                form.AcceptButton = upgrade;
                form.CancelButton = cancel;
                // Only Upgrade returns Yes; Cancel, Escape or closing the window gives false.
                return form.ShowDialog(parent) == DialogResult.Yes;
            }
        }

        public void HideMigrationInProgressMessage()
        {
            lock (_lock)
            {
                // Clearing the displayer makes repeated calls do nothing, and the call does
                // nothing when no busy message was shown.
                _inProgressDisplayer?.CloseBusyMessage();
                _inProgressDisplayer = null;
            }
        }

        public void Dispose()
        {
            HideMigrationInProgressMessage();
        }
    }
}
