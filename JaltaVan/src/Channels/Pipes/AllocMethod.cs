/*
 * Two allocation choices, implicitly numbered: HGlobal is 0 and CoTaskMem is 1.
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum AllocMethod
    {
        HGlobal,

        CoTaskMem
    }
}
