namespace Nano.Report.Types
{
    /// <summary>A double that carries its meaning in its type T.</summary>
    public abstract class StronglyTypedDouble<T> where T : StronglyTypedDouble<T>, new()
    {
        public double Value { get; private set; }

        public static T Create(double value) => new T { Value = value };

        public override string ToString() => Value.ToString();
    }
}
