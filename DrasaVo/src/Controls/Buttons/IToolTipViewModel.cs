/*
 * Declares the title and text that a tooltip view model exposes.
 */
namespace DrasaVo.Controls.Buttons
{
    interface IToolTipViewModel
    {
        string Title { get; }
        string Text { get; }
    }
}
