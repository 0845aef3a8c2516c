/*
 * Defines the attached bool property AnimatedIsVisible, with the static Get and Set accessors XAML
 * uses to read and write it on any UIElement.
 */
using System.Windows;

namespace BranoVio.Infrastructure
{
    public class AnimationBehavior
    {
        /// <summary>
        /// The metadata only sets a default of false and registers no change callback.
        /// </summary>
        public static readonly DependencyProperty AnimatedIsVisibleProperty =
            DependencyProperty.RegisterAttached("AnimatedIsVisible", typeof (bool), typeof (AnimationBehavior),
                                                new PropertyMetadata(false));

        public static void SetAnimatedIsVisible(UIElement element, bool value)
        {
            element.SetValue(AnimatedIsVisibleProperty, value);
        }

        public static bool GetAnimatedIsVisible(UIElement element)
        {
            return (bool) element.GetValue(AnimatedIsVisibleProperty);
        }
    }
}
