/*
 * Defines a two-state visibility value: hidden or visible.
 */
namespace DrasaVo.Core.Utilities
{
    public enum VisibilityStatus
    { Hidden, Visible }
}
