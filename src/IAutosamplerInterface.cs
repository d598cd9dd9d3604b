/*
 * Declares what an autosampler driver offers: observable readings for temperature, fan, needle,
 * tray, vial, valve, syringe and status, settable syringe rates, and asynchronous move and setup
 * commands.
 */
using System;
using System.Threading.Tasks;
using Nito.AsyncEx;

namespace AutosamplerControl
{
    public interface IAutosamplerInterface
    {
        IObservable<double> Temperature { get; }

        IObservable<int> FanSpeed { get; }

        IObservable<double> NeedlePosition { get; }

        /// <summary>
        /// AsyncLazy computes the offset once, on the first await, and hands that same result to
        /// every later await.
        /// </summary>
        AsyncLazy<double> NeedleOffset { get; }

        IObservable<int> TrayType { get; }

        IObservable<int> VialPosition { get; }

        IObservable<AutosamplerStatus> Status { get; }

        IObservable<int> ValveType { get; }

        IObservable<int> ValvePosition { get; }

        IObservable<int> SyringeType { get; }

        IObservable<int> SyringePosition { get; }

        int SyringeFillRate { get; set; }

        int SyringeDrainRate { get; set; }

        Task MoveNeedle(double position);

        Task WashNeedle();

        void SetTrayType(int type);

        Task ShakeTray(int shakingMode, int shakingTime);

        Task<bool> SetValveType(int type);

        Task MoveValve(int position);

        Task<bool> SetSyringeType(int type);

        Task MoveSyringe(int position);

        Task MoveVial(int vial);

        Task Initialize();
    }
}
