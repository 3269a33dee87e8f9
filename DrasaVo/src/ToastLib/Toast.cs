using System;
using System.Windows.Media;

namespace DrasaVo.ToastLib
{
    /// <summary>
    /// What a toast shows and does.
    /// </summary>
    public class Toast
    {
        public string BoldText { get; set; }

        public string SecondLine { get; set; }

        /// <summary>
        /// The text of the expander that shows <see cref="SecondLine"/>.
        /// </summary>
        public string ExpanderText { get; set; }

        public ImageSource Icon { get; set; }

        public ToastColor IconBackground { get; set; }

        /// <summary>
        /// With buttons, the top one closes the toast and the bottom one, where it has a text,
        /// runs <see cref="BottomButtonAction"/>.
        /// </summary>
        public bool HasButtons { get; set; }

        public string TopButtonText { get; set; }

        public string BottomButtonText { get; set; }

        public Action BottomButtonAction { get; set; }

        /// <summary>
        /// Runs when the toast itself is clicked.
        /// </summary>
        public Action ToastAction { get; set; }

        /// <summary>
        /// How long the toast stays before it closes by itself.
        /// </summary>
        public TimeSpan ToastLength { get; set; }

        /// <summary>
        /// Runs when the toast closes, however it closed.
        /// </summary>
        public Action CleanupAction { get; set; }
    }
}
