/*
 * Connects a valve view model to the streams of Interface. Valve type and position feed read-only
 * properties on the main thread, and each type code maps to a maximum position. Two commands send
 * a new type or a move request back to Interface. GotoPosition follows each reported Position, so
 * GoCommand becomes available only once the target is changed away from the current position.
 */
using ReactiveUI.Fody.Helpers;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI;
using System;

namespace AutosamplerControl
{
    public partial class ValveViewModel : ViewModelBase
    {
        ObservableAsPropertyHelper<int> typeHelper;
        ObservableAsPropertyHelper<int> maxPositionHelper;
        ObservableAsPropertyHelper<int> positionHelper;
        [ObservableAsProperty]
        public int Position { get; }

        public ValveViewModel()
        {
            Interface.ValveType.ToPropertyEx(this, x => x.Type, scheduler: RxApp.MainThreadScheduler);

            // The command body passes the chosen type to SetValveType and completes with Unit once
            // that task finishes.
            SetTypeCommand =
               ReactiveCommand.CreateFromTask<int, Unit>(
                   async type => await Interface.SetValveType(type).ContinueWith(_ => Unit.Default),
                   Interface.ValveType
                            .FirstAsync()
                            .SelectMany(async type => await Interface.SetValveType(type))
                            .ObserveOn(RxApp.MainThreadScheduler));

            // Maps each type code to its highest position: type 3 gives 9 and type 4 gives 0. Any
            // code outside 0 to 6 throws inside Select, which ends the stream with an error.
            Interface.ValveType
                     .Select(type =>
                                 type switch
                                 {
                                     0 => 2,
                                     1 => 5,
                                     2 => 6,
                                     3 => 9,
                                     4 => 0,
                                     5 => 6,
                                     6 => 12,
                                     _ => throw new ArgumentOutOfRangeException("type")
                                 })

                     .ToPropertyEx(this, x => x.MaxPosition, scheduler: RxApp.MainThreadScheduler);

            // Negative readings are dropped, and the rest are reduced modulo 10000, so 10003
            // becomes 3.
            Interface.ValvePosition
                     .Where(position => position >= 0)
                     .Select(position => position % 10000)
                     .ToPropertyEx(this, x => x.Position, scheduler: RxApp.MainThreadScheduler);


            // Copying each new Position into GotoPosition makes the two equal, which disables
            // GoCommand until the target is edited.
            this.WhenAnyValue(x => x.Position).Subscribe(position => GotoPosition = position);

            // Can run only while GotoPosition differs from Position, and moves the valve to
            // GotoPosition.
            GoCommand = ReactiveCommand.CreateFromTask(async () => await Interface.MoveValve(GotoPosition),
                                                       this.WhenAnyValue(x => x.GotoPosition, x => x.Position,
                                                                         (gotoPosition, position) => gotoPosition != position)
                                                       );

        }

    }
}
