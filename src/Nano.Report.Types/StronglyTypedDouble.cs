/*
 * Base for double wrappers; Create builds the subclass through its parameterless constructor and
 * sets Value, which nothing outside this class can set.
 */
namespace Nano.Report.Types
{
    public abstract class StronglyTypedDouble<T> where T : StronglyTypedDouble<T>, new()
    {
        public double Value { get; private set; }

        public static T Create(double value) => new T { Value = value };

        public override string ToString() => Value.ToString();
    }
}
