/*
 * Shows the view model's fan speed, temperature and status as text. The bindings exist only while
 * the control is active and are released when it deactivates.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using AutosamplerControl.ControlExtensions;

namespace AutosamplerControl
{

    public partial class StatusBarView : ReactiveUserControl<StatusBarViewModel>
    {
        public StatusBarView()
        {
            
            InitializeComponent();

            this.WhenActivated(disposer =>
            {
                this.OneWayBind(ViewModel,
                    vm => vm.FanSpeed,
                    view => view.FanSpeedBlock.Text,
                    speed => $"Fan Speed: {speed}%")
                    .DisposeWith(disposer);
                // F1 keeps one decimal, so 23.456 shows as Temperature: 23.5 °C.
                this.OneWayBind(ViewModel,
                    vm => vm.Temperature,
                    view => view.FanTemperatureBlock.Text,
                    temperature => $"Temperature: {temperature:F1} °C")
                    .DisposeWith(disposer);
                // Each status maps to a fixed label, with Busy shown as Moving; any other value
                // throws.
                this.OneWayBind(ViewModel,
                    vm => vm.Status,
                    view => view.StatusBlock.Text,
                    status => status switch
                    {
                        AutosamplerStatus.Ready => "Ready",
                        AutosamplerStatus.Busy => "Moving",
                        AutosamplerStatus.Calibrating => "Calibrating",
                        AutosamplerStatus.Fault => "Fault",
                        _ => throw new ArgumentOutOfRangeException(nameof(status))
                    })
                    .DisposeWith(disposer);
            });
        }
    }
}
