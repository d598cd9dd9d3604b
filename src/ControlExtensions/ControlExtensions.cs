/*
 * Adds reactive helpers to a NumericUpDown: one keeps it and a Slider in two-way sync, and the
 * other exposes its typed text as a stream of numbers. Both reach the control's inner TextBox
 * through its template, so the template must already be applied. When told not to connect
 * immediately, they wait for the box's first Loaded event before wiring up. Text that does not
 * parse never pushes a new number: the slider keeps its value and the stream repeats its last one.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AutosamplerControl.ControlExtensions
{
    public static class ControlExtensions
    {
        /// <summary>
        /// Disposing the returned CompositeDisposable removes every handler added here, including a
        /// Loaded wait that has not fired yet.
        /// </summary>
        public static IDisposable BindSlider(this TAlex.WPF.Controls.NumericUpDown box, Slider slider, bool connectImmediately)
        {
            void Connect(CompositeDisposable compositeDisposable)
            {
                Observable.FromEventPattern<RoutedPropertyChangedEventHandler<double>, RoutedPropertyChangedEventArgs<double>>(
                        handler => slider.ValueChanged += handler,
                        handler => slider.ValueChanged -= handler)
                    .Subscribe(pattern => box.Value = (decimal) pattern.EventArgs.NewValue)
                    .DisposeWith(compositeDisposable);
                    
                // The template part named "textbox" is found only once the template is applied,
                // which is why non-immediate callers wait for Loaded.
                var innerBox = (TextBox)box.Template.FindName("textbox", box);

                Observable.FromEventPattern<TextChangedEventHandler, TextChangedEventArgs>(
                        handler => innerBox.TextChanged += handler,
                        handler => innerBox.TextChanged -= handler)
                    .Subscribe(pattern => slider.Value = box.ContentText != string.Empty
                        ? (double.TryParse(box.ContentText, out var typed) ? typed : slider.Value)
                        : slider.Minimum)
                    .DisposeWith(compositeDisposable);

                // Aligns the slider with the box's current value once, right after both handlers
                // are attached.
                slider.Value = (double) box.Value;
            }

            var disposer = new CompositeDisposable();

            if (connectImmediately) Connect(disposer);
            else Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => box.Loaded += handler,
                    handler => box.Loaded -= handler)
                .FirstAsync().Subscribe(args => Connect(disposer)).DisposeWith(disposer);

            return disposer;
        }

        public static IObservable<double> TextChanged(this TAlex.WPF.Controls.NumericUpDown box, bool pushStart, bool connectImmediately)
        {
            if (!connectImmediately)
            {
                return Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                        handler => box.Loaded += handler,
                        handler => box.Loaded -= handler)
                    .FirstAsync()
                    .SelectMany(args => GetTextUpdate());
            }

            return GetTextUpdate();

            IObservable<double> GetTextUpdate()
            {
                var innerBox = (TextBox) box.Template.FindName("textbox", box);
                
                var isParsable = double.TryParse(innerBox.Text, out var parsedWhenStarted);
                
                var textUpdates = Observable.FromEventPattern<TextChangedEventHandler, TextChangedEventArgs>(
                        handler => innerBox.TextChanged += handler,
                        handler => innerBox.TextChanged -= handler)
                    .Scan(
                    isParsable ? parsedWhenStarted : 0d,
                    (previous, current) =>
                        double.TryParse(innerBox.Text, out var parsed) ? parsed : previous);

                // With pushStart set, each subscriber first receives the seed before any edit
                // arrives.
                return pushStart ? textUpdates.StartWith(isParsable ? parsedWhenStarted : 0d) : textUpdates;
            }
        }
    }
}
