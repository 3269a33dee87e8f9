/*
 * Defines the button, icon type and length options a toast notification can take.
 */
using DrasaVo.Enums;

namespace DrasaVo.Core
{
    public enum ToastButton { Reconnect, None, Connect, }
    public enum ToastIconType { Connected, Disconnected, Error }
    public enum ToastLength { Short = 7, Medium = 15, Long = 25, AlmostForever = 86400 }
}
