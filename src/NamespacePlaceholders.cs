// Namespaces that first-commit files import before any of their types is written.
namespace NanoMineralModel.MineralDatabase
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Nano.Data.Import
{
    internal static class NamespacePlaceholder
    {
    }
}
