/*
 * Defines dialog button identifiers, including None, and the icon kinds a dialog can show.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrasaVo.Enums
{
    public enum DialogButton
    {
        None,
        PrimaryButton,
        SecondaryButton
    }

    public enum ImageIcon
    {
        Warning,
        Information,
        Error,
        Success,

    }
}
