/*
 * Five state actions numbered from zero in declared order, from Ignore (0) to AutoCacheFlush (4).
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum StateAction
    {
        Ignore,

        Verify,

        Close,

        AutoCache,

        AutoCacheFlush
    }
}
