/*
 * Connects the syringe controls to SyringeViewModel while the view is active. The position and
 * flow-rate sliders are bound two ways, the Go button runs the move command, and choosing a type
 * runs the type command. The controls' limits, tick spacing and starting values follow the view
 * model's maxima. The whole view is enabled only while the status is Ready.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Windows.Controls;
using ReactiveUI;
using AutosamplerControl.ControlExtensions;

namespace AutosamplerControl

{
    public partial class SyringeView : ReactiveUserControl<SyringeViewModel>
    {
        public SyringeView()
        {
            
            InitializeComponent();

            this.WhenActivated(disposer =>
            {
                // Type is bound one way; a choice made in the box reaches the view model through
                // SetTypeCommand below, not through this binding.
                this.OneWayBind(ViewModel,
                        vm => vm.Type,
                        view => view.TypeBox.SelectedIndex)
                    .DisposeWith(disposer);
                this.Bind(ViewModel,
                        vm => vm.GotoPosition,
                        view => view.PositionSlider.Value)
                    .DisposeWith(disposer);
                this.Bind(ViewModel,
                        vm => vm.DrainFlowRate,
                        view => view.DrainRateSlider.Value)
                    .DisposeWith(disposer);
                this.Bind(ViewModel,
                        vm => vm.FillFlowRate,
                        view => view.FillRateSlider.Value)
                    .DisposeWith(disposer);
                this.BindCommand(ViewModel,
                        vm => vm.MoveCommand,
                        view => view.GoButton)
                    .DisposeWith(disposer);

                // Each selection change runs SetTypeCommand with the new index; SelectMany
                // subscribes to each execution, and that subscription is what makes it run.
                Observable.FromEventPattern<SelectionChangedEventHandler, SelectionChangedEventArgs>(
                        eventHandler => TypeBox.SelectionChanged += eventHandler,
                        eventHandler => TypeBox.SelectionChanged -= eventHandler
                    )
                    .SelectMany(_ => ViewModel.SetTypeCommand.Execute(TypeBox.SelectedIndex))
                    .Subscribe()
                    .DisposeWith(disposer);

                // While the command cannot execute, including while it is running, the box is
                // disabled, so no new selection can start.
                ViewModel.SetTypeCommand.CanExecute.Subscribe(canChangeType => TypeBox.IsEnabled = canChangeType)
                    .DisposeWith(disposer);

                DrainRateUpDown.BindSlider(DrainRateSlider, true)
                    .DisposeWith(disposer);

                FillRateUpDown.BindSlider(FillRateSlider, true)
                    .DisposeWith(disposer);

                PositionUpDown.BindSlider(PositionSlider, true)
                    .DisposeWith(disposer);

                // The reported position overwrites both position controls. Through the two-way
                // slider binding, this also resets GotoPosition to the current position.
                ViewModel.WhenAnyValue(vm => vm.Position)
                    .Subscribe(position =>
                    {
                        PositionSlider.Value = position;
                        PositionUpDown.Value = position;
                    })
                    .DisposeWith(disposer);

                // Tick spacing is a hundredth of the range, e.g. a maximum of 3000 gives a tick
                // every 30.
                ViewModel.WhenAnyValue(vm => vm.MaxPosition)
                    .Subscribe(maxPosition =>
                    {
                        PositionUpDown.Maximum = maxPosition;
                        PositionSlider.Maximum = maxPosition;
                        PositionSlider.TickFrequency = maxPosition / 100.0;
                    })
                    .DisposeWith(disposer);

                // When the maximum flow rate changes, both rates are reset to half of it, e.g. 50
                // for a maximum of 100. The slider bindings carry these values into the view
                // model's fill and drain rates.
                ViewModel.WhenAnyValue(vm => vm.MaxFlowRate)
                    .Subscribe(maxFlowRate =>
                    {
                        FillRateSlider.Maximum = maxFlowRate;
                        FillRateUpDown.Maximum = maxFlowRate;
                        DrainRateSlider.Maximum = maxFlowRate;
                        DrainRateUpDown.Maximum = maxFlowRate;

                        var startVal = maxFlowRate/2;
                        FillRateSlider.Value = startVal;
                        FillRateUpDown.Value = startVal;
                        DrainRateSlider.Value = startVal;
                        DrainRateUpDown.Value = startVal;

                        var tickFrequency = maxFlowRate / 100.0;
                        FillRateSlider.TickFrequency = tickFrequency;
                        DrainRateSlider.TickFrequency = tickFrequency;
                    })
                    .DisposeWith(disposer);

                this.OneWayBind(ViewModel,
                        vm => vm.Status,
                        view => view.IsEnabled,
                        status => status == AutosamplerStatus.Ready)
                    .DisposeWith(disposer);
            });
        }
    }
}
