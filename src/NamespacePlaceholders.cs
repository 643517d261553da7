// Namespaces that first-commit files import before any of their types is written.
namespace Nano.Data.Import
{
    internal static class NamespacePlaceholder
    {
    }
}
