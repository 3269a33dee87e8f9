using DrasaVo.Enums;

namespace DrasaVo.Core
{
    public enum ToastButton { Reconnect, None, }
    public enum ToastIconType { Connected, Disconnected, Error }
    /// <summary>
    /// The numeric values are explicit, so reordering the members or adding new ones between them
    /// leaves each length's value unchanged.
    /// </summary>
    public enum ToastLength { Short = 7, Long = 25 }
}
