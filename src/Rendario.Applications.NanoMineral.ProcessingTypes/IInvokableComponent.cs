/*
 * Exposes a component's cross-thread InvokeRequired and Invoke pattern, together with its owner of
 * type T.
 */
using System;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    public interface IInvokableComponent<out T>
    {
        bool InvokeRequired { get; }
        object Invoke(Delegate method);
        T Owner { get; }
    }
}
