/*
 * Tracks tray type, vial position and needle height from Interface streams and offers commands to
 * change the tray type, move a vial and shake the tray. GotoPosition uses -1 to mean no target. It
 * starts there and is reset after a position reading drops from above 10000 and whenever the tray
 * type changes. The move command stays disabled until a target is set and the needle is up.
 */
using NLog;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace AutosamplerControl
{
    public class TrayViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [ObservableAsProperty]
        public int Type
        {
            get;
        }

        [ObservableAsProperty]
        public int Position
        {
            get;
        }

        [ObservableAsProperty]
        public bool NeedleUp
        {
            get;
        }

        private int _shakingMode;
        public int ShakingMode
        {
            get => _shakingMode;
            set => this.RaiseAndSetIfChanged(ref _shakingMode, value);
        }

        private int _shakingTime;
        public int ShakingTime
        {
            get => _shakingTime;
            set => this.RaiseAndSetIfChanged(ref _shakingTime, value);
        }

        private int _gotoPosition;
        public int GotoPosition
        {
            get => _gotoPosition;
            set => this.RaiseAndSetIfChanged(ref _gotoPosition, value);
        }

        public ReactiveCommand<int, bool> SetTrayTypeCommand { get; }

        public ReactiveCommand<Unit, Unit> ShakeCommand { get; }

        public ReactiveCommand<Unit, Unit> MoveCommand { get; }

        private readonly int _neutralPosition = 0;
        private readonly int _movingPosition = 10000;

        private readonly bool _needleUpSignal = false;

        public TrayViewModel()
        {
            Interface.TrayType.ToPropertyEx(this, x => x.Type,
                scheduler: RxApp.MainThreadScheduler);

            // Type 0 is refused while the vial position is above 48. For example, Position 60 logs
            // a warning and returns false, which the view turns into an error message. Otherwise
            // SetTrayType is called and true is returned.
            SetTrayTypeCommand = ReactiveCommand.Create<int, bool>(type =>
            {
                if (type == 0 && Position > 48)
                {
                    Logger.Warn("Could not set tray type to 0 because position was {vialPosition}.", Position);
                    return false;
                }

                Logger.Info("Setting tray type to {type}...", type);

                Interface.SetTrayType(type);
                return true;
            });

            // Negative vial readings are skipped, so Position keeps its last non-negative value.
            Interface.VialPosition
                .Where(position => position >= 0)
                .ToPropertyEx(this, vm => vm.Position,
                    scheduler: RxApp.MainThreadScheduler);

            // NeedleUp is true only for readings above 7000, so 7000 itself counts as down.
            Interface.NeedlePosition.Select(needlePosition => needlePosition > 7000)
                .ToPropertyEx(this, vm => vm.NeedleUp,
                    scheduler: RxApp.MainThreadScheduler);

            // Availability requires both a target other than -1 and the needle up; Position is
            // observed but does not affect the result.
            MoveCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                Logger.Info("Moving vial to {position}...", GotoPosition);

                await Interface.MoveVial(GotoPosition);
            }, this.WhenAnyValue(vm => vm.GotoPosition,
                vm => vm.Position,
                vm => vm.NeedleUp,
                (gotoPosition, position, needleUp) => gotoPosition != -1 & needleUp));

            // Starts at 1, which the view's shaking-mode box shows as index 0.
            ShakingMode = 1;
            ShakeCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                Logger.Info("Shaking the tray with mode {shakingMode} for {shakingTime} seconds...", ShakingMode, ShakingTime);

                await Interface.ShakeTray(ShakingMode, ShakingTime);
            });

            GotoPosition = -1;

            this.WhenActivated(disposer =>
            {
                // Buffer(2, 1) pairs each reading with the one before it. A reading above 10000
                // followed by one at or below it, such as 10012 then 12, clears the target.
                Interface.VialPosition.Select(position => position > _movingPosition)
                    .Buffer(2, 1)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(moving =>
                    {
                        if (moving[0] && !moving[1])
                            GotoPosition = -1;
                    }).DisposeWith(disposer);

                // Skip(1) ignores the first type reported after activation, so only later type
                // changes clear the target.
                Interface.TrayType.Skip(1).ObserveOn(RxApp.MainThreadScheduler).Subscribe(_ =>
                {
                    GotoPosition = -1;
                }).DisposeWith(disposer);
            });
        }
    }
}
