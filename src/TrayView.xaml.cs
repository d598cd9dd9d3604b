/*
 * Binds a tray panel to TrayViewModel while the view is active and disposes every binding on
 * deactivation. A tray type picked in the combo box goes through SetTrayTypeCommand, and a refused
 * change shows an error and puts the selection back to the model's type.
 */
using ReactiveUI;
using ReactiveUI.Wpf;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using TAlex.WPF.Controls;
using AutosamplerControl.ControlExtensions;

namespace AutosamplerControl
{
    /// <summary>Interaction logic for TrayView.xaml</summary>
    public partial class TrayView : ReactiveUserControl<TrayViewModel>
    {
        public TrayView()
        {
            InitializeComponent();

            this.WhenActivated(disposer =>
            {
                this.OneWayBind(ViewModel, vm => vm.Type, view => view.TypeBox.SelectedIndex)
                    .DisposeWith(disposer);
                // The view index is one less than the model value, so ShakingMode 1 shows as index
                // 0 and picking index 2 writes back 3.
                this.Bind(ViewModel, vm => vm.ShakingMode, view => view.ShakingModeBox.SelectedIndex, 
                    shakingModeVm => shakingModeVm - 1, shakingModeView => shakingModeView + 1)
                    .DisposeWith(disposer);
                ShakingTimeBox.TextChanged(true, true).Subscribe(
                    time =>
                    {
                        // Each value from the text box's TextChanged stream is cast to int and
                        // written straight to ShakingTime.
                        ViewModel.ShakingTime = (int)time;
                    }).DisposeWith(disposer);

                this.BindCommand(ViewModel, vm => vm.ShakeCommand, view => view.ShakeButton)
                    .DisposeWith(disposer);

                // The whole panel is enabled only while Status is Ready.
                this.OneWayBind(ViewModel, vm => vm.Status, view => view.IsEnabled, status => status == AutosamplerStatus.Ready)
                    .DisposeWith(disposer);

                // CombineLatest also fires when the model's Type changes, so the comparison, not
                // the event, decides whether to send. When the index already equals Type nothing
                // is executed, which keeps the revert below from starting another attempt.
                Observable
                    .FromEventPattern<SelectionChangedEventHandler, SelectionChangedEventArgs>(
                        h => TypeBox.SelectionChanged += h, h => TypeBox.SelectionChanged -= h)
                    .CombineLatest(ViewModel.WhenAnyValue(vm => vm.Type), (_, type) => TypeBox.SelectedIndex != type)
                    .SelectMany(shouldUpdate => shouldUpdate
                        ? ViewModel.SetTrayTypeCommand.Execute(TypeBox.SelectedIndex)
                        : Observable.Empty<bool>())
                    .Subscribe(wasSuccessful =>
                    {
                        if (wasSuccessful)
                            return;

                        MessageBox.Show(
                            "The current vial position is not in the selected tray type.",
                            "Tray Type Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Hand);

                        TypeBox.SelectedIndex = ViewModel.Type;
                    })
                    .DisposeWith(disposer);
            });
        }
    }
}
