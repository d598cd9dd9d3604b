/*
 * Drives an autosampler over one serial connection. Device properties become shared observable
 * streams, and moves become awaitable commands. Each property stream is keyed by a short property
 * code. Most of them send a query when they gain a subscriber and then follow the replies, while
 * temperature and fan speed also merge in a poller. Each command writes a property, then awaits a
 * merged stream of the matching reported value and a poller until a value shows the move has
 * ended. The position and status streams also feed one derived Status stream that classes the
 * device as busy, calibrating, in fault or ready.
 */
using Nito.AsyncEx;
using NLog;
using System;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace AutosamplerControl
{
    /// <summary>
    /// Most streams are built once in the constructor and shared through Replay(1).RefCount(), so
    /// subscribers share one upstream subscription and a late subscriber gets the last value at
    /// once.
    /// </summary>
    internal class AutosamplerInterface : IAutosamplerInterface
    {
        /// <summary>
        /// These hold the last rates written through the setters; the getters return these copies,
        /// not a value read back from the device.
        /// </summary>
        private int _syringeDrainRate = -1;
        private int _syringeFillRate = -1;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Uses Publish rather than Replay, so a new subscriber gets no current value and waits for
        /// the next reply; only Status and MoveVial read it.
        /// </summary>
        private readonly IObservable<double> _trayPosition;
        /// <summary>
        /// Shaking and washing status are not queried and come only from D2 and K2 data; each
        /// starts at 0 so Status can combine before the device reports.
        /// </summary>
        private readonly IObservable<int> _shakingStatus;
        private readonly IObservable<int> _washingStatus;
        /// <summary>
        /// The one serial link shared by every stream and command below.
        /// </summary>
        private readonly SerialInterface _interface;

        public AutosamplerInterface()
        {
            _interface = new SerialInterface("System");

            // Pushed I2 values arrive as strings and are parsed with the invariant culture, so a
            // reply such as "21.5" reads the same on any locale; they are merged with the poller's
            // values for the same key, and the last value is replayed.
            Temperature = Observable.Merge(
                                        _interface.SerialData
                                                  .GetData<string>("I2")
                                                  .Select(value => double.Parse(value, CultureInfo.InvariantCulture))
                                                  .Do(temperature => Logger.Trace("Temperature: {temperature}", temperature)),
                                        _interface.GetPoller<double>("I2", 500L))
                                    .Replay(1)
                                    .RefCount();

            FanSpeed = Observable.Merge(
                                     _interface.SerialData
                                               .GetData<int>("I1")
                                               .Do(fanSpeed => Logger.Trace("Fan Speed: {fanSpeed}", fanSpeed)),
                                     _interface.GetPoller<int>("I1", 500L))
                                 .Replay(1)
                                 .RefCount();

            // The Defer factory runs when the shared stream connects, so the E2 query is sent only
            // once a first subscriber appears, not at construction, and again on a later reconnect
            // after all subscribers have left; the queried properties below follow the same
            // pattern.
            TrayType = Observable.Defer(() =>
                                 {
                                     _interface.QueryProperty("E2");
                                     return _interface.SerialData
                                                      .GetData<int>("E2");
                                 })
                                 .Do(trayType => Logger.Trace("Tray type: {trayType}", trayType))
                                 .Replay(1)
                                 .RefCount();

            VialPosition = Observable.Defer(() =>
                                     {
                                         _interface.QueryProperty("E1");
                                         return _interface.SerialData
                                                          .GetData<int>("E1");
                                     })
                                     .Do(position => Logger.Trace("Vial position: {vialPosition}", position))
                                     .Replay(1)
                                     .RefCount();

            // The stream starts with 6000.0 before any reply, a value Status treats as neither
            // busy (it is not above 10000) nor a special code, so Status can produce a result
            // without a needle reply; MoveNeedle's SkipWhile drops it.
            NeedlePosition = Observable.Defer(() =>
                                       {
                                           _interface.QueryProperty("F1");
                                           return _interface.SerialData
                                                            .GetData<string>("F1")
                                                            .Select(value => double.Parse(value, CultureInfo.InvariantCulture));
                                       })
                                       .Do(position => Logger.Trace("Needle position: {needlePosition}", position))
                                       .StartWith(6000.0)
                                       .Replay(1)
                                       .RefCount();

            // AsyncLazy sends the F3 query only on the first await, and later awaits get the same
            // cached value; FirstAsync ends the wait on the first F3 reply.
            NeedleOffset = new AsyncLazy<double>(async () =>
            {
                _interface.QueryProperty("F3");
                return await _interface.SerialData
                                       .GetData<string>("F3")
                                       .Select(value => double.Parse(value, CultureInfo.InvariantCulture))
                                       .FirstAsync();
            });

            // Valve type replies are read as strings and converted with int.Parse, which uses the
            // current culture.
            ValveType = Observable.Defer(() =>
                                 {
                                     _interface.QueryProperty("G4");
                                     return _interface.SerialData
                                                      .GetData<string>("G4")
                                                      .Select(int.Parse);
                                 })
                                 .Do(type => Logger.Trace("Valve type: {valveType}", type))
                                 .Replay(1)
                                 .RefCount();

            ValvePosition = Observable.Defer(() =>
                                  {
                                      _interface.QueryProperty("G1");
                                      return _interface.SerialData
                                                       .GetData<int>("G1");
                                  })
                                 .Do(position => Logger.Trace("Valve position: {valvePosition}", position))
                                 .Replay(1)
                                 .RefCount();

            SyringeType = Observable.Defer(() =>
                                    {
                                        _interface.QueryProperty("H5");
                                        return _interface.SerialData
                                                         .GetData<string>("H5")
                                                         .Select(int.Parse);
                                    })
                                    .Do(type => Logger.Trace("Syringe type: {syringeType}", type))
                                    .Replay(1)
                                    .RefCount();

            SyringePosition = Observable.Defer(() =>
                                     {
                                         _interface.QueryProperty("H1");
                                         return _interface.SerialData
                                                          .GetData<int>("H1");
                                     })
                                     .Do(position => Logger.Trace("Syringe position: {syringePosition}", position))
                                     .Replay(1)
                                     .RefCount();

            _trayPosition = Observable.Defer(() =>
                                      {
                                          _interface.QueryProperty("D1");
                                          return _interface.SerialData
                                                           .GetData<string>("D1")
                                                           .Select(value => double.Parse(value, CultureInfo.InvariantCulture));
                                      })
                                      .Do(position => Logger.Trace("Tray position: {trayPosition}", position))
                                      .Publish()
                                      .RefCount();

            _shakingStatus = _interface.SerialData
                                       .GetData<int>("D2")
                                       .Do(status => Logger.Trace("Shaking status: {shakingStatus}", status))
                                       .StartWith(0)
                                       .Replay(1)
                                       .RefCount();

            _washingStatus = _interface.SerialData
                                       .GetData<int>("K2")
                                       .Do(status => Logger.Trace("Washing status: {washingStatus}", status))
                                       .StartWith(0)
                                       .Replay(1)
                                       .RefCount();

            // CombineLatest emits only once all seven inputs have a value, so Status stays silent
            // until valve, syringe, vial and tray have each answered. The checks run in order. Any
            // busy value gives Busy: needle or tray above 10000, washing 1, shaking not 0, valve
            // or syringe above 20000, or vial above 10000. Otherwise any value equal to -2 gives
            // Calibrating, then any -1 gives Fault, and else Ready. For example, needle 50,
            // washing 0, shaking 0, valve 3, syringe 100, vial 5 and tray 270 yield Ready.
            Status = Observable.CombineLatest(NeedlePosition, _washingStatus, _shakingStatus, ValvePosition, SyringePosition, VialPosition, _trayPosition,
                        (needlePosition, washingStatus, shakingStatus, valvePosition, syringePosition, vialPosition, trayPosition) =>
                            !(needlePosition > 10000.0) && washingStatus != 1 && shakingStatus == 0 && valvePosition <= 20000 && syringePosition <= 20000 && vialPosition <= 10000 &&
                            !(trayPosition > 10000.0)
                                ? !(Math.Abs(needlePosition + 2) < 0.01) && valvePosition != -2 && syringePosition != -2 && vialPosition != -2 && !(Math.Abs(trayPosition + 2) < 0.01)
                                    ? !(Math.Abs(needlePosition + 1) < 0.01) && valvePosition != -1 && syringePosition != -1 && vialPosition != -1 && !(Math.Abs(trayPosition + 1) < 0.01)
                                        ? AutosamplerStatus.Ready
                                        : AutosamplerStatus.Fault
                                    : AutosamplerStatus.Calibrating
                                : AutosamplerStatus.Busy)
                            .Select(status => status == AutosamplerStatus.Ready
                                ? Observable.Return(AutosamplerStatus.Ready)
                                            .Delay(TimeSpan.FromMilliseconds(75))
                                : Observable.Return(status))
                            .Switch()
                            .DistinctUntilChanged()
                            .Do(status => Logger.Info("Status: {status}", status))
                            .Replay(1)
                            .RefCount();
        }

        public IObservable<double> Temperature { get; }

        public IObservable<int> FanSpeed { get; }

        public AsyncLazy<double> NeedleOffset { get; }

        public IObservable<int> TrayType { get; }

        public IObservable<int> VialPosition { get; }

        public IObservable<double> NeedlePosition { get; }

        /// <summary>
        /// Ready is held back 75 ms, and Switch drops it if another status arrives first, so a
        /// brief Ready between two busy readings never shows. DistinctUntilChanged then removes
        /// repeats: Busy, then Ready lasting 40 ms, then Busy is seen as one Busy.
        /// </summary>
        public IObservable<AutosamplerStatus> Status { get; }

        public IObservable<int> ValveType { get; }

        public IObservable<int> ValvePosition { get; }

        public IObservable<int> SyringeType { get; }

        public IObservable<int> SyringePosition { get; }

        public int SyringeFillRate
        {
            get => _syringeFillRate;
            set
            {
                // The rate is written only when it changes. The local copy starts at -1, which no
                // rate takes, so the first rate set is always written. The field is updated after
                // the write, so a throwing write leaves the old value.
                if (value == _syringeFillRate)
                {
                    return;
                }
                // H3 carries the fill rate and H2 the drain rate.
                _interface.WriteProperty("H3", value);
                _syringeFillRate = value;
            }
        }

        public int SyringeDrainRate
        {
            get => _syringeDrainRate;
            set
            {
                // The rate is written only when it changes. The local copy starts at -1, which no
                // rate takes, so the first rate set is always written. The field is updated after
                // the write, so a throwing write leaves the old value.
                if (value == _syringeDrainRate)
                {
                    return;
                }
                _interface.WriteProperty("H2", value);
                _syringeDrainRate = value;
            }
        }

        /// <summary>
        /// Awaiting the observable yields its last item, here the settled position. If no
        /// qualifying value ever arrives the await never ends, and if the stream completed empty Rx
        /// would throw.
        /// </summary>
        public async Task MoveNeedle(double position)
        {
            _interface.WriteProperty("F1", position);

            // Values below 20000 are dropped until the device reports the move, so the wait does
            // not end on the replayed last position, nor on the answer to a query sent before the
            // write. It finishes on the first value below 20000 that is not -2.
            await Observable.Merge(NeedlePosition, _interface.GetPoller<double>("F1", 50L))
                            .SkipWhile(needlePosition => needlePosition < 20000.0)
                            .TakeUntil(needlePosition => needlePosition < 20000.0 && Math.Abs(needlePosition + 2) > 0.01);
        }

        /// <summary>
        /// Skip(1) drops the first merged item, the replayed or starting value of _washingStatus,
        /// which is subscribed first. The wait then ends on the first reported 0. After that the
        /// vial and then the needle go to 0, each awaited in turn.
        /// </summary>
        public async Task WashNeedle()
        {
            _interface.WriteProperty("K2", 1);

            await Observable.Merge(_washingStatus, _interface.GetPoller<int>("K2", 50L))
                            .Skip(1)
                            .TakeUntil(status => status == 0);

            await MoveVial(0);
            await MoveNeedle(0);
        }

        /// <summary>
        /// Writes E2 and returns at once, with no wait for the device.
        /// </summary>
        public void SetTrayType(int type) => _interface.WriteProperty("E2", type);

        /// <summary>
        /// The time is written before the mode. Only the status stream has its replayed value
        /// skipped; poller values are not skipped, and the wait ends on the first 0 from either.
        /// </summary>
        public async Task ShakeTray(int shakingMode, int shakingTime)
        {
            _interface.WriteProperty("D3", shakingTime);
            _interface.WriteProperty("D2", shakingMode);

            await Observable.Merge(_shakingStatus.Skip(1), _interface.GetPoller<int>("D2", 50L))
                            .TakeUntil(status => status == 0);
        }

        /// <summary>
        /// The type is sent as a string. Skip(1) passes over the first ValveType item, the replayed
        /// type when the stream is already connected, so the next reported type returns true; any
        /// serial error that arrives first returns false.
        /// </summary>
        public async Task<bool> SetValveType(int type)
        {
            _interface.WriteProperty("G4", type.ToString());

            return await Observable.Merge(
                                       ValveType.Skip(1)
                                                .Select(_ => true),
                                       _interface.SerialErrors
                                                 .Select(_ => false))
                                   .FirstAsync();
        }

        /// <summary>
        /// This is the same wait as MoveNeedle with integer values. For example, the sequence 5,
        /// 20001, 20001, 3 skips 5 and finishes on 3.
        /// </summary>
        public async Task MoveValve(int position)
        {
            _interface.WriteProperty("G1", position);

            await Observable.Merge(ValvePosition, _interface.GetPoller<int>("G1", 50L))
                            .SkipWhile(valvePosition => valvePosition < 20000)
                            .TakeUntil(valvePosition => valvePosition < 20000 && valvePosition != -2);
        }

        /// <summary>
        /// Mirrors SetValveType on H5: true on the next reported syringe type, false if a serial
        /// error comes first.
        /// </summary>
        public async Task<bool> SetSyringeType(int type)
        {
            _interface.WriteProperty("H5", type.ToString());

            return await Observable.Merge(
                                       SyringeType.Skip(1)
                                                  .Select(_ => true),
                                       _interface.SerialErrors
                                                 .Select(_ => false))
                                   .FirstAsync();
        }

        /// <summary>
        /// Same wait as MoveValve on H1, also with a 20000 threshold, while MoveVial uses 10000.
        /// </summary>
        public async Task MoveSyringe(int position)
        {
            _interface.WriteProperty("H1", position);

            await Observable.Merge(SyringePosition, _interface.GetPoller<int>("H1", 50L))
                            .SkipWhile(syringePosition => syringePosition < 20000)
                            .TakeUntil(syringePosition => syringePosition < 20000 && syringePosition != -2);
        }

        /// <summary>
        /// Vial positions use a 10000 threshold: a value at or above it must appear before the
        /// first value below it that is not -2 can end the first wait.
        /// </summary>
        public async Task MoveVial(int vial)
        {
            _interface.WriteProperty("E1", vial);

            await Observable.Merge(VialPosition, _interface.GetPoller<int>("E1", 50L))
                            .SkipWhile(vialPosition => vialPosition < 10000)
                            .TakeUntil(vialPosition => vialPosition < 10000 && vialPosition != -2);

            // Vial 0 also sends the tray to 270.0. Nothing is skipped here, and _trayPosition
            // replays nothing, so the wait ends on the first tray value below 20000 other than -2,
            // from the device or the poller.
            if (vial == 0)
            {
                _interface.WriteProperty("D1", 270.0);

                await Observable.Merge(_trayPosition, _interface.GetPoller<double>("D1", 50L))
                                .TakeUntil(trayPosition => trayPosition < 20000.0 && Math.Abs(trayPosition + 2) > 0.01);
            }
        }

        /// <summary>
        /// Each step is awaited, so a command is written only after the previous move reports done.
        /// The order is: needle to 10001 then 50, vial to 0 (which also sends the tray to 270),
        /// needle to 0, then valve and syringe to 10001.
        /// </summary>
        public async Task Initialize()
        {
            await MoveNeedle(10001.0);
            await MoveNeedle(50.0);
            await MoveVial(0);
            await MoveNeedle(0.0);
            await MoveValve(10001);
            await MoveSyringe(10001);
        }
    }
}
