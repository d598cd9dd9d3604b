/*
 * Binds a valve panel to ValveViewModel while the view is active, covering the type display, the
 * target position choice, the go command and an enabled state tied to Status. Type changes made in
 * the combo box go through SetTypeCommand, and that command's availability also enables or
 * disables the box.
 */
using ReactiveUI;
using ReactiveUI.Wpf;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace AutosamplerControl
{
    /// <summary>Interaction logic for ValveView.xaml</summary>
    public partial class ValveView : ReactiveUserControl<ValveViewModel>
    {
        public ValveView()
        {
            InitializeComponent();

            this.WhenActivated(disposer =>
            {
                this.OneWayBind(ViewModel, vm => vm.Type, view => view.TypeBox.SelectedIndex)
                    .DisposeWith(disposer);
                // The box index is one less than the position, so position 1 is index 0.
                this.Bind(ViewModel, vm => vm.GotoPosition, view => view.PositionBox.SelectedIndex,
                    positionVm => positionVm - 1, positionView => positionView + 1)
                    .DisposeWith(disposer);
                
                this.BindCommand(ViewModel, vm => vm.GoCommand, view => view.GoButton)
                    .DisposeWith(disposer);

                // The list of choices is rebuilt from 1 up to MaxPosition on each change; for
                // example, 10 gives 1 through 10.
                ViewModel.WhenAnyValue(x => x.MaxPosition, maxPosition => Enumerable.Range(1, maxPosition))
                    .Subscribe(positions => PositionBox.ItemsSource = positions)
                    .DisposeWith(disposer);

                ViewModel.SetTypeCommand.CanExecute.Subscribe(canSetType => TypeBox.IsEnabled = canSetType)
                    .DisposeWith(disposer);
                // Every selection change executes SetTypeCommand with the new index, and the
                // results are ignored.
                Observable
                    .FromEventPattern<SelectionChangedEventHandler, SelectionChangedEventArgs>(
                        h => TypeBox.SelectionChanged += h, h => TypeBox.SelectionChanged -= h)
                    .SelectMany(pattern => ViewModel.SetTypeCommand.Execute(TypeBox.SelectedIndex))
                    .Subscribe()
                    .DisposeWith(disposer);

                this.OneWayBind(ViewModel, vm => vm.Status, view => view.IsEnabled, status => status == AutosamplerStatus.Ready)
                    .DisposeWith(disposer);
            });
        }
    }
}
