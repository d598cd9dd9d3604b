/*
 * Exposes a syringe's type, position and limits to the UI by turning the streams on Interface into
 * read-only properties, and offers commands to change the type and to move the syringe. Type,
 * MaxPosition and MaxFlowRate all derive from the same SyringeType stream, so a type change
 * updates the limits together. The move command reads GotoPosition, DrainFlowRate and FillFlowRate
 * when it executes, so these must be set before it is invoked.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace AutosamplerControl
{
    public class SyringeViewModel : ViewModelBase
    {
        /// <summary>
        /// Upper position limits per syringe type; MaxPosition picks one by type index 0, 1 or 2.
        /// </summary>
        private readonly int _maxSmallSyringePosition = 4000;
        private readonly int _maxBigSyringePosition = 120;
        private readonly int _maxAspirationSyringePosition = 3000;

        /// <summary>
        /// Upper flow-rate limits per syringe type, chosen the same way for MaxFlowRate.
        /// </summary>
        private readonly int _maxSmallSyringeFlowRate = 48000;
        private readonly int _maxBigSyringeFlowRate = 1000;
        private readonly int _maxAspirationSyringeFlowRate = 40000;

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

        private int _drainFlowRate;
        public int DrainFlowRate
        {
            get => _drainFlowRate;
            set => this.RaiseAndSetIfChanged(ref _drainFlowRate, value);
        }

        private int _fillFlowRate;
        public int FillFlowRate
        {
            get => _fillFlowRate;
            set => this.RaiseAndSetIfChanged(ref _fillFlowRate, value);
        }

        [ObservableAsProperty]
        public int MaxFlowRate
        {
            get;
        }

        [ObservableAsProperty]
        public int Position
        {
            get;
        }

        public ReactiveCommand<int, Unit> SetTypeCommand { get; }

        public ReactiveCommand<Unit, Unit> MoveCommand { get; }

        public SyringeViewModel()
        {
            Interface.SyringeType.ToPropertyEx(this, x => x.Type,
                scheduler: RxApp.MainThreadScheduler);

            // The can-execute stream takes only the first reported type, passes it back through
            // SetSyringeType and uses that task's boolean result, observed on the UI thread, as
            // the command's availability.
            SetTypeCommand = ReactiveCommand.CreateFromTask<int, Unit>(type =>
            {
                return Interface.SetSyringeType(type).ContinueWith(_ => Unit.Default);
            }, Interface.SyringeType.FirstAsync().SelectMany(async type => await Interface.SetSyringeType(type))
                .ObserveOn(RxApp.MainThreadScheduler));

            MoveCommand = ReactiveCommand.CreateFromTask(() =>
            {
                // The rates are written to Interface before MoveSyringe starts, so the move uses
                // the values set at the moment of execution.
                Interface.SyringeDrainRate = DrainFlowRate;
                Interface.SyringeFillRate = FillFlowRate;

                // Enabled only while the reported Position differs from GotoPosition; for example,
                // Position 250 with GotoPosition 250 disables it.
                return Interface.MoveSyringe(GotoPosition);
            }, this.WhenAnyValue(vm => vm.Position, vm => vm.GotoPosition, (position, gotoPosition) => position != gotoPosition));

            // A type outside 0 to 2 throws inside the Select, which ends this stream with an error
            // instead of producing a limit.
            Interface.SyringeType.Select(type =>
            {
                switch (type)
                {
                    case 0:
                        return _maxSmallSyringePosition;
                    case 1:
                        return _maxBigSyringePosition;
                    case 2:
                        return _maxAspirationSyringePosition;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
            }).ToPropertyEx(this, x => x.MaxPosition, scheduler: RxApp.MainThreadScheduler);

            Interface.SyringeType.Select(type =>
            {
                switch (type)
                {
                    case 0:
                        return _maxSmallSyringeFlowRate;
                    case 1:
                        return _maxBigSyringeFlowRate;
                    case 2:
                        return _maxAspirationSyringeFlowRate;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
            }).ToPropertyEx(this, x => x.MaxFlowRate, scheduler: RxApp.MainThreadScheduler);

            // Negative readings are dropped, so Position keeps its last value; the rest are
            // reduced modulo 10000, so 10250 becomes 250 and 3000 stays 3000.
            Interface.SyringePosition
                .Where(position => position >= 0)
                .Select(syringePosition => syringePosition % 10000)
                .ToPropertyEx(this, vm => vm.Position,
                    scheduler: RxApp.MainThreadScheduler);
        }
    }
}
