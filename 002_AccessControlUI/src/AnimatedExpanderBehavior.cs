/*
 * Animates an Expander's content height when it opens or closes, instead of showing or hiding it
 * at once. Attaching hooks the Expanded and Collapsed events, and on Loaded it finds the template
 * part named ExpandSite; until that part is found, both handlers do nothing. Each handler keeps
 * ExpandSite visible while a DoubleAnimation runs on the content's Height. When the animation
 * completes, the handler sets ExpandSite's visibility from the current IsExpanded and removes the
 * animation. The isAnimating flag is shared by both handlers, so only one height animation runs at
 * a time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Interactivity;

namespace AccessControlUI
{
    public class AnimatedExpanderBehavior : Behavior<Expander>
    {
        /// <summary>
        /// Length and easing used by both animations, set where the behavior is declared. A null
        /// Ease gives a linear animation.
        /// </summary>
        public Duration Duration { get; set; }

        public EasingFunctionBase Ease { get; set; }

        private UIElement _expandSite;

        private bool isAnimating = false;

        /// <summary>
        /// Override the attached and detach events
        /// </summary>
        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.Collapsed += AssociatedObject_Collapsed;
            AssociatedObject.Expanded += AssociatedObject_Expanded;
            AssociatedObject.Loaded += (_, __) =>
            {
                _expandSite = AssociatedObject.Template.FindName("ExpandSite", AssociatedObject) as UIElement;
                if (_expandSite == null)
                {
                    // An Expander whose template has no part named ExpandSite cannot be animated,
                    // so loading it throws.
                    throw new InvalidOperationException();
                }
            };
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();

            AssociatedObject.Collapsed -= AssociatedObject_Collapsed;
            AssociatedObject.Expanded -= AssociatedObject_Expanded;
        }

        /// <summary>
        /// Handle a collapse event
        /// </summary>
        private void AssociatedObject_Collapsed(object sender, RoutedEventArgs e)
        {
            // While an animation runs, a new toggle still changes IsExpanded, but its animation is
            // skipped. Before Loaded there is no expand site to animate yet.
            if (isAnimating || _expandSite == null) { return; }
            Expander expander = sender as Expander;

            if (expander == null)
            {
                return;
            }

            FrameworkElement _content = expander.Content as FrameworkElement;
            if (_content == null)
            {
                return;
            }

            // ExpandSite is forced visible so the content stays on screen while it shrinks, for
            // example from an ActualHeight of 120 down to 0.
            _expandSite.Visibility = Visibility.Visible;

            DoubleAnimation _heightAnimation = new DoubleAnimation
            {
                From = _content.ActualHeight,
                To = 0.0,
                Duration = Duration,
                EasingFunction = Ease
            };
            _heightAnimation.Completed += (o, args) =>
            {
                isAnimating = false;
                // A toggle made during the animation decides what is left shown.
                _expandSite.Visibility = expander.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
            // Removing the animation hands Height back to its own value, so the next toggle starts
            // from an unanimated element.
            _content.BeginAnimation(FrameworkElement.HeightProperty, null);
            };
            isAnimating = true;
            _content.BeginAnimation(FrameworkElement.HeightProperty, _heightAnimation);
        }

        /// <summary>
        /// Handle an expanded event
        /// </summary>
        private void AssociatedObject_Expanded(object sender, RoutedEventArgs e)
        {
            if (isAnimating || _expandSite == null) { return; }
            Expander expander = sender as Expander;
            if (expander == null)
            {
                return;
            }

            FrameworkElement _content = expander.Content as FrameworkElement;
            if (_content == null)
            {
                return;
            }
            // Content that has not been measured yet has no DesiredSize. Measuring it against a
            // 9999 by 9999 space gives it a desired height for the animation to grow to.
            if (_content.DesiredSize.Width <= 0 && _content.DesiredSize.Height <= 0) {
                _content.Measure(new Size(9999, 9999));
            }

                _expandSite.Visibility = Visibility.Visible;

                // Grows the content from 0 to the measured desired height over Duration, using the
                // same completion handling as the collapse.
                DoubleAnimation _heightAnimation = new DoubleAnimation
                {
                    From = 0.0,
                    To = _content.DesiredSize.Height,
                    Duration = Duration,
                    EasingFunction = Ease
                };
                _heightAnimation.Completed += (o, args) =>
                {
                    isAnimating = false;
                    _expandSite.Visibility = expander.IsExpanded ? Visibility.Visible : Visibility.Collapsed;
                _content.BeginAnimation(FrameworkElement.HeightProperty, null);
                };
                isAnimating = true;
            _content.BeginAnimation(FrameworkElement.HeightProperty, _heightAnimation);
        }
    }
}
