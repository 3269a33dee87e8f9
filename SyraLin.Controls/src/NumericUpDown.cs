using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Data;
using System.Globalization;
using System.Linq;

namespace SyraLin.Controls
{
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(Int32), typeof(NumericUpDown),
                new PropertyMetadata(default(Int32), null, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(Int32), typeof(NumericUpDown),
                new PropertyMetadata(default(Int32), OnMinimumChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(Int32), typeof(NumericUpDown),
                new PropertyMetadata(10, OnMaximumChanged));

        private TextBox valueText;

        private RepeatButton buttonUp;
        private RepeatButton buttonDown;

        public NumericUpDown()
        {
            // The style for this type supplies the template parts ValueText, ButtonUp and
            // ButtonDown. Any missing part is skipped in OnApplyTemplate.
            DefaultStyleKey = typeof(NumericUpDown);
        }

        public Int32 Value
        {
            get { return (Int32)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public Int32 Minimum
        {
            get { return (Int32)GetValue(MinimumProperty); }
            set {
                Int32 smallerNumber = Math.Min(value, Maximum);  // The minimum never exceeds the current maximum
                SetValue(MinimumProperty, smallerNumber);
            }
        }

        public Int32 Maximum
        {
            get { return (Int32)GetValue(MaximumProperty); }
            set {
                Int32 greaterNumber = Math.Max(value, Minimum); // Likewise for bigger numbers
                SetValue(MaximumProperty, greaterNumber);
            }
        }

        private static object CoerceValue(DependencyObject d, object basevalue)
        {
            NumericUpDown numeric = (NumericUpDown)d;
            // Clamps any incoming value into the range. With the defaults 0 and 10, setting 15
            // stores 10 and setting -3 stores 0. Because Math.Max is applied last, Minimum wins if
            // the bounds ever cross.
            return Math.Max(numeric.Minimum, Math.Min(numeric.Maximum, (Int32)basevalue));
        }

        private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Keeps the maximum and the current value consistent with the new minimum.
            NumericUpDown numeric = (NumericUpDown)d;
            Int32 newValue = (Int32)e.NewValue;

            if (newValue > numeric.Maximum)
            {
                // Minimum already holds the new value here, so the Maximum setter's Math.Max keeps
                // newValue.
                numeric.Maximum = newValue;
            }

            if (numeric.Value < newValue)
            {
                // WPF does not re-run coercion on Value when Minimum changes, so this assignment
                // is what pulls the current value up into the new range.
                numeric.Value = newValue;
            }
        }

        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown numeric = (NumericUpDown)d;
            Int32 newValue = (Int32)e.NewValue;

            if (newValue < numeric.Minimum)
            {
                numeric.Minimum = newValue;
            }

            if (numeric.Value > newValue)
            {
                // Likewise, this is what pulls the current value down when the maximum drops.
                numeric.Value = newValue;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            valueText = GetTemplateChild("ValueText") as TextBox;
            buttonUp = GetTemplateChild("ButtonUp") as RepeatButton;
            buttonDown = GetTemplateChild("ButtonDown") as RepeatButton;

            //set up the binding between the textbox and the nup since we're using custom
            //code to display that value rather than leveraging standard content presenter
            if (valueText != null)
            {
                // TextBox.Text binds two-way by default, so edits are also pushed back to Value
                // when focus leaves.
                valueText.SetBinding(TextBox.TextProperty, new Binding { Path = new PropertyPath("Value"), Source = this });
                valueText.PreviewKeyDown += OnValueTextPreviewKeyDown;
                valueText.PreviewTextInput += OnValueTextPreviewTextInput;
                valueText.LostFocus += OnValueTextLostFocus;
            }

            if (buttonDown != null)
            {
                buttonDown.Click += OnButtonDown;
            }

            if (buttonUp != null)
            {
                buttonUp.Click += OnButtonUp;
            }
        }

        private void OnValueTextPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Setting Handled prevents spaces from messing up internal value text
            e.Handled = e.Key == Key.Space;
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// char.IsNumber blocks '-', so negative values can only be reached with the down button.
        /// It also admits non-ASCII digits, which Int32.TryParse rejects, so those revert when
        /// focus leaves.
        /// </summary>
        private void OnValueTextPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled prevents non-numbers from messing up internal numbers
            e.Handled = !e.Text.All(char.IsNumber);
            base.OnPreviewTextInput(e);
        }

        private void OnValueTextLostFocus(object sender, RoutedEventArgs e)
        {
            Int32 updatedValue;

            // Check to see if this is a valid number, as well as if it falls within our range
            if (ValidateValue(valueText.Text, out updatedValue))    // Given how it's called, 'out' allows the setting of our 'value' variable
            {
                Value = updatedValue;
            }
            else // If it's invalid, restore the field's original text
            {
                valueText.Text = Value.ToString(CultureInfo.CurrentCulture);
            }
        }

        /// <summary>
        /// Out-of-range text is rejected rather than clamped. With Maximum 10, typing 50 reverts to
        /// the previous value instead of becoming 10.
        /// </summary>
        private bool ValidateValue(string text, out Int32 value)
        {
            return (Int32.TryParse(text, out value) &&  // Try to parse the new value into the int 'value' and return true if success
                value >= Minimum &&                     // Check to see if value falls within our Min or Max ranges
                value <= Maximum);
        }
        
        private void OnButtonDown(object sender, RoutedEventArgs e)
        {
            // Coercion holds the value at the bound, so pressing Down at Minimum or Up at Maximum
            // leaves it unchanged.
            --Value;
        }

        private void OnButtonUp(object sender, RoutedEventArgs e)
        {
            ++Value;
        }
    }
}
