// Stand-in for the outside resource framework (MemoQ.Common.ResFx): the kinds of registered
// resources that the global TM list holds.
namespace MemoQ.Common.ResFx
{
    public enum ResourceType
    {
        TM,
        Hunspell
    }
}
