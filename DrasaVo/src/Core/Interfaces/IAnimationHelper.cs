/*
 * Declares awaitable ways to run a WPF DoubleAnimation on an element's property or on a
 * Storyboard.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DrasaVo.Core.Interfaces
{
    public interface IAnimationHelper
    {

        Task AnimateAsync(DoubleAnimation animation, UIElement element, DependencyProperty property);

        Task AnimateAsync(Storyboard animation);
        /// <summary>
        /// Targets a Transform object instead of a UIElement.
        /// </summary>
        Task AnimatePropertyTransform(DoubleAnimation animation, Transform transform, DependencyProperty property);
    }
}
