/*
 * Chooses which icon a secondary screen shows: back or close.
 */
namespace DrasaVo.Views.Layers
{
    public enum SecondaryScreenIcon
    {
        Back,
        Close
    }
}
