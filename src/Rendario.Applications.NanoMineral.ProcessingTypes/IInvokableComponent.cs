using System;

namespace Rendario.Applications.NanoMineral.ProcessingTypes
{
    /// <summary>A UI component that may need calls made on its own thread.</summary>
    public interface IInvokableComponent<out T>
    {
        bool InvokeRequired { get; }
        object Invoke(Delegate method);
        T Owner { get; }
    }
}
