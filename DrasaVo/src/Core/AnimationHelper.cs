/*
 * Runs WPF animations and returns tasks that finish when they end. Each public method checks its
 * arguments and wraps the start call (BeginAnimation on an element or a transform, or
 * Storyboard.Begin) in an action. It passes that action and the timeline to RunAnimationAsync,
 * which hooks the timeline's Completed event to a waiter, starts the animation, awaits the waiter
 * and then unhooks the handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WelleRo.Threading;
using DrasaVo.Core.Interfaces;

namespace DrasaVo.Core
{
    public class AnimationHelper : IAnimationHelper
    {
        private static readonly AtomicCounter _animationCounter = new AtomicCounter();

        public Task AnimateAsync(DoubleAnimation animation, UIElement element, DependencyProperty property)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (property == null) throw new ArgumentNullException(nameof(property));

            Action run = () =>
            {
                element.BeginAnimation(property, animation);
            };

            // The wait gets an infinite timeout and a token that is never cancelled, so the
            // returned task ends only through the waiter.
            return RunAnimationAsync(run, animation, Timeout.InfiniteTimeSpan, CancellationToken.None);
        }

        public Task AnimateAsync(Storyboard animation)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));

            return RunAnimationAsync(() => animation.Begin(), animation, Timeout.InfiniteTimeSpan, CancellationToken.None);

        }

        public Task AnimatePropertyTransform(DoubleAnimation animation, Transform transform,
            DependencyProperty property)
        {
            if (animation == null) throw new ArgumentNullException(nameof(animation));
            if (transform == null) throw new ArgumentNullException(nameof(transform));
            if (property == null) throw new ArgumentNullException(nameof(property));

            Action run = () =>
            {
                transform.BeginAnimation(property, animation);
            };

            return RunAnimationAsync(run, animation, Timeout.InfiniteTimeSpan, CancellationToken.None);
        }


        private async Task RunAnimationAsync(Action run, Timeline timeline, TimeSpan timeout,
            CancellationToken token)
        {
            var waiter = new AsyncEventWaiter();
            try
            {
                // Subscribing before run() means a Completed event raised during the start call
                // still reaches the waiter.
                timeline.Completed += waiter.SignalHandler;
                run();
                await waiter.WaitAsync(timeout, token);
            }
            finally
            {
                // The finally removes the handler even when the wait throws, so a reused timeline
                // does not keep handlers from earlier waiters.
                timeline.Completed -= waiter.SignalHandler;
            }
        }
    }
}
