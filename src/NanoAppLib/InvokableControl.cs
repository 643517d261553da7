/*
 * Adapts a WinForms Control to IInvokableComponent and forwards Invoke calls to it; with no
 * control, InvokeRequired is false and Invoke returns null without running the delegate.
 */
using System;
using System.Windows.Forms;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib
{
    public class InvokableControl : IInvokableComponent<Control>
    {
        public InvokableControl(Control control)
        {
            Owner = control;
        }

        public bool InvokeRequired => Owner?.InvokeRequired ?? false;

        public object Invoke(Delegate method) => Owner?.Invoke(method);

        public object Invoke(Delegate method, params object[] args) => Owner?.Invoke(method, args);

        public Control Owner { get; }
    }
}
