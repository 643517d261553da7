/*
 * Shows message boxes, plus a busy message that ShowBusyMessage opens, SetBusyProgress updates by
 * percent and CloseBusyMessage closes.
 */
using System.Windows.Forms;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IMessageDisplayer
    {
        DialogResult ShowMessage(string message, string title, MessageBoxButtons buttons, MessageBoxIcon icon, IWin32Window owner);
        void ShowBusyMessage(string title, string message, bool showProgress);
        void SetBusyProgress(int percent);
        void CloseBusyMessage();
    }
}
