// Stand-ins for outside namespaces that 003 imports but takes no type from (TM GUI, TM engine
// wrapper): a namespace exists only with a type in it.
namespace MemoQ.TranslationMemory.GUI
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace MemoQ.TMEngineWrapper
{
    internal static class NamespacePlaceholder
    {
    }
}
