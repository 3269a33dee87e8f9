/*
 * Two UI contexts, implicitly numbered: Execute is 0 and Install is 1.
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum UIContext
    {
        Execute,

        Install
    }
}
