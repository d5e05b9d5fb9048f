/*
 * Declares two attached brush properties, ButtonHoverBackground and ButtonHoverForeground, which
 * XAML or code can set on a Button to hold alternate hover colours. Each static Get/Set pair reads
 * or writes the value stored on the button itself, the accessor shape WPF looks for with attached
 * properties. The class applies no hover effect; it only stores the brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SUMessageBox
{
    internal class HighContrastHelper : DependencyObject
    {
        /// <summary>
        /// Registered with no default metadata, so a button that was never given a value returns
        /// null from the getters.
        /// </summary>
        public static readonly DependencyProperty ButtonHoverBackgroundProperty =
            DependencyProperty.RegisterAttached("ButtonHoverBackground", typeof(Brush), typeof(HighContrastHelper));
        public static readonly DependencyProperty ButtonHoverForegroundProperty =
            DependencyProperty.RegisterAttached("ButtonHoverForeground", typeof(Brush), typeof(HighContrastHelper));

        public static void SetButtonHoverBackground(Button button, Brush brush)
        {
            button.SetValue(ButtonHoverBackgroundProperty, brush);
        }
        public static Brush GetButtonHoverBackground(Button button)
        {
            return (Brush)button.GetValue(ButtonHoverBackgroundProperty);
        }
        public static void SetButtonHoverForeground(Button button, Brush brush)
        {
            button.SetValue(ButtonHoverForegroundProperty, brush);
        }
        public static Brush GetButtonHoverForeground(Button button)
        {
            return (Brush)button.GetValue(ButtonHoverForegroundProperty);
        }
    }
}
