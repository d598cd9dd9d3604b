// Stand-in for the TAlex.WPF.Controls package: a number box whose template is one TextBox named
// "textbox". Typing a number sets Value; setting Value sets the text.
using System;
using System.Windows;
using System.Windows.Controls;

namespace TAlex.WPF.Controls
{
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(decimal), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(decimal), typeof(NumericUpDown),
            new PropertyMetadata(decimal.MaxValue, (box, _) => box.CoerceValue(ValueProperty)));

        private TextBox? _textBox;

        public NumericUpDown()
        {
            Template = new ControlTemplate(typeof(NumericUpDown))
            {
                VisualTree = new FrameworkElementFactory(typeof(TextBox), "textbox")
            };
        }

        public decimal Value
        {
            get => (decimal)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public decimal Maximum
        {
            get => (decimal)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// The text the box shows.
        /// </summary>
        public string ContentText => _textBox?.Text ?? Value.ToString();

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = (TextBox)GetTemplateChild("textbox");
            _textBox.Text = Value.ToString();
            _textBox.TextChanged += (_, _) =>
            {
                if (decimal.TryParse(_textBox.Text, out var typed))
                    Value = typed;
            };
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            // Text that already reads as the value is left as typed, so "12." stays while typing.
            if (box._textBox is not null && !(decimal.TryParse(box._textBox.Text, out var shown) && shown == (decimal)e.NewValue))
                box._textBox.Text = e.NewValue.ToString();
        }

        private static object CoerceValue(DependencyObject d, object value) =>
            Math.Min((decimal)value, ((NumericUpDown)d).Maximum);
    }
}
