/*
 * Exposes temperature and fan speed from the shared Interface as read-only properties. They are
 * updated on the UI thread, so bound views can use them directly.
 */
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace AutosamplerControl
{
    public class StatusBarViewModel : ViewModelBase
    {
        private readonly double _temperatureValue;
        private readonly int _fanSpeedValue;

        [ObservableAsProperty] public double Temperature { get; }
        [ObservableAsProperty] public int FanSpeed { get; }

        public StatusBarViewModel()
        {
            Interface.Temperature
                .ToPropertyEx(this, x => x.Temperature, scheduler: RxApp.MainThreadScheduler);

            Interface.FanSpeed
                .ToPropertyEx(this, x => x.FanSpeed, scheduler: RxApp.MainThreadScheduler);
        }
    }
}
