/*
 * Defines the three colors a toast can use.
 */
namespace DrasaVo.ToastLib
{
    public enum ToastColor
    {
        Blue, Red, Yellow
    }
}
