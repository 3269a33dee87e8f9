using System.Windows.Controls;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Controls.Messages
{
    /// <summary>
    /// A modal of the overlay layer.
    /// </summary>
    public class Modal : UserControl
    {
        /// <summary>
        /// Takes this modal off the overlay layer, which wakes those waiting for it to close.
        /// </summary>
        public void Close()
        {
            this.Resolve<IOverlayLayer>().Clear(this);
        }
    }
}
