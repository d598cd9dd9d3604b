/*
 * Holds the valve's type, target position and position limit as reactive properties, together with
 * commands to set the type and to go to a position. GotoPosition raises change notifications when
 * set. Type and MaxPosition are read-only properties filled from observable streams.
 */
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace AutosamplerControl
{
    public partial class ValveViewModel : ViewModelBase
    {
        private readonly int _maxPositions6Small = 6;
        private readonly int _maxPositions10Small = 10;

        private readonly int _maxPositions10Big = 10;
        private readonly int _maxPositions16Big = 16;

        [ObservableAsProperty]
        public int Type
        {
            get;
        }

        private int _gotoPosition;
        public int GotoPosition
        {
            get => _gotoPosition;
            set => this.RaiseAndSetIfChanged(ref _gotoPosition, value);
        }

        [ObservableAsProperty]
        public int MaxPosition
        {
            get;
        }

        public ReactiveCommand<int, Unit> SetTypeCommand { get; }
        public ReactiveCommand<Unit, Unit> GoCommand { get; }
    }
}
