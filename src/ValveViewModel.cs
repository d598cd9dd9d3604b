using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;

namespace AutosamplerControl
{
    public class ValveViewModel : ViewModelBase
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

        public ValveViewModel()
        {
            // Unlike the syringe and tray models, no scheduler is given here.
            Interface.ValveType.ToPropertyEx(this, x => x.Type);

            SetTypeCommand = ReactiveCommand.CreateFromTask<int, Unit>(async type =>
            {
                await Interface.SetValveType(type);

                return Unit.Default;
            }, Interface.ValveType.FirstAsync().SelectMany(async type => await Interface.SetValveType(type)));

            // Sends the chosen position as it is; no range check is made here.
            GoCommand = ReactiveCommand.CreateFromTask(() => Interface.GotoPosition(GotoPosition));

            Interface.ValveType
                .Select(valveType =>
                {
                    switch (valveType)
                    {
                        // Valve type codes 170, 171, 180 and 181 give 6, 10, 10 and 16 positions;
                        // any other code throws and ends the MaxPosition stream.
                        case 170:
                            return _maxPositions6Small;
                        case 171:
                            return _maxPositions10Small;
                        case 180:
                            return _maxPositions10Big;
                        case 181:
                            return _maxPositions16Big;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(valveType));
                    }
                }).ToPropertyEx(this, x => x.MaxPosition);
        }
    }
}
