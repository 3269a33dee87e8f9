/*
 * Two revocation-check choices, implicitly numbered: None is 0 and WholeChain is 1.
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum RevocationCheckFlags
    {
        None,

        WholeChain
    }
}
