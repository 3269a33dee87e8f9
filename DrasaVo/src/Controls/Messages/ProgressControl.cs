using System.Windows.Controls;

namespace DrasaVo.Controls.Messages
{
    /// <summary>
    /// An overlay that shows work under way; the overlay layer takes it away when the work ends.
    /// </summary>
    public class ProgressControl : UserControl
    {
    }
}
