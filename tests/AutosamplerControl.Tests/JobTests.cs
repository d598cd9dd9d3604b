/*
 * Drives each job's view model against the one shared interface and device, then checks the result
 * both through the view model's properties and by asking the device directly with Query or Latest.
 * Every test shares that device and runs alone, so each one first moves the axes it needs to a
 * known place rather than trusting what an earlier test left behind. View-model properties follow
 * the device asynchronously, so checks wait with Until, which polls every 20 ms for up to 10 s.
 * Query and Latest give up after 5 s.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Xunit;
using static AutosamplerControl.Tests.Autosampler;

namespace AutosamplerControl.Tests
{
    /// <summary>
    /// Each job, through the view model that AppView makes, to the device stand-in and back.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Every axis is moved away first, so the test can see that constructing AppViewModel alone
        /// brings them back to the values it waits for below.
        /// </summary>
        [Fact]
        public async Task Start_finds_the_device_and_homes_every_axis()
        {
            await Interface.MoveNeedle(50);
            await Interface.MoveVial(3);
            await Interface.MoveValve(4);
            await Interface.MoveSyringe(200);

            using var app = new AppViewModel();

            // All four positions and Ready must hold in the same poll; 0 for needle and vial and
            // 10001 for valve and syringe are the readings this test counts as home.
            await Until(() => Latest(Interface.NeedlePosition) == 0 && Latest(Interface.VialPosition) == 0 &&
                              Latest(Interface.ValvePosition) == 10001 && Latest(Interface.SyringePosition) == 10001 &&
                              app.Status == AutosamplerStatus.Ready, "every axis is home");
        }

        [Fact]
        public async Task Status_bar_shows_temperature_fan_speed_and_a_move()
        {
            var statusBar = new StatusBarViewModel();
            await Until(() => statusBar.Temperature == 21.5 && statusBar.FanSpeed == 40, "temperature and fan speed show");
            var seen = new List<AutosamplerStatus>();
            // WhenAnyValue records the current Status on subscribing and then every change, so
            // seen collects each status the move passes through.
            using var _ = statusBar.WhenAnyValue(x => x.Status).Subscribe(seen.Add);

            // Picks 4 when the valve already sits at 3 and 3 otherwise, so the valve really moves
            // whatever position an earlier test left.
            await Interface.MoveValve(Latest(Interface.ValvePosition) == 3 ? 4 : 3);

            // Busy must already be recorded when MoveValve completes, while Ready may arrive
            // later, hence the wait that follows.
            Assert.Contains(AutosamplerStatus.Busy, seen);
            await Until(() => statusBar.Status == AutosamplerStatus.Ready, "Ready after the move");

            // The device's decimal point is read as one on a machine with a decimal comma too.
            await WithDecimalComma(async () =>
                Assert.Equal(21.5, await Interface.Temperature.Skip(1).FirstAsync().Timeout(TimeSpan.FromSeconds(5))));
        }

        [Fact]
        public async Task Needle_goes_to_the_chosen_height()
        {
            await Interface.MoveNeedle(0);
            var needle = new NeedleViewModel();
            await needle.ManualMinimum;
            await Until(() => needle.Position == 0, "the needle shows down");

            // With the needle down, a target of 50 must enable Go, and after Go the test expects
            // Position 7050 and Go disabled again.
            needle.GotoPosition = 50;
            await Until(() => CanRun(needle.GoCommand), "Go enables for Up");
            await needle.GoCommand.Execute();
            // Waits for IsExecuting to report false as well before Position is read.
            await needle.GoCommand.IsExecuting.FirstAsync(executing => !executing);
            Assert.Equal(7050, needle.Position);
            Assert.False(CanRun(needle.GoCommand));

            needle.GotoPosition = 0;
            await Until(() => CanRun(needle.GoCommand), "Go enables for Down");
            await needle.GoCommand.Execute();
            await Until(() => needle.Position == 0, "the needle shows down again");

            // A target of 0.005 must keep Go disabled even though it differs from the shown 0.
            needle.GotoPosition = 0.005;
            Assert.False(CanRun(needle.GoCommand));

            // A manual height goes out and comes back with a decimal point under a decimal comma.
            await WithDecimalComma(async () =>
            {
                needle.GotoPosition = 12.5;
                // The timeout fails the test after 5 s instead of letting a stalled command hang
                // it.
                await needle.GoCommand.Execute().Timeout(TimeSpan.FromSeconds(5));
                // 12.5 must come back exactly, which fails if the height is written or read back
                // using the comma culture.
                Assert.Equal(12.5, needle.Position);
            });
        }

        [Fact]
        public async Task Needle_wash_ends_with_needle_and_vial_home()
        {
            // Needle up and vial away from home, so the wash has both axes to bring back.
            await Interface.MoveNeedle(50);
            await Interface.MoveVial(3);
            var needle = new NeedleViewModel();

            await needle.WashCommand.Execute();

            // K2 is read straight from the device and must be 0 once the wash command has
            // finished.
            Assert.Equal(0, await Query<int>("K2"));
            Assert.Equal(0, Latest(Interface.VialPosition));
            Assert.Equal(0, Latest(Interface.NeedlePosition));
        }

        [Fact]
        public async Task Tray_type_is_refused_for_a_vial_beyond_the_small_tray()
        {
            await Interface.MoveVial(0);
            var tray = new TrayViewModel();

            // The command yields true when the type is accepted; with the vial at 0, type 1 is.
            Assert.True(await tray.SetTrayTypeCommand.Execute(1));
            await Until(() => tray.Type == 1, "type 1");

            await Interface.MoveVial(49);
            await Until(() => tray.Position == 49, "vial 49");
            // With the vial at 49 the switch to type 0 is refused: the command yields false, and
            // both the device's E2 and the view model still read 1.
            Assert.False(await tray.SetTrayTypeCommand.Execute(0));
            Assert.Equal(1, await Query<int>("E2"));
            Assert.Equal(1, tray.Type);

            await Interface.MoveVial(0);
            // The vial goes back to 0 first so type 0 is accepted again; RuleTests expects E2 to
            // read 0 on the shared device.
            Assert.True(await tray.SetTrayTypeCommand.Execute(0));
            await Until(() => tray.Type == 0, "type 0 again");
        }

        [Fact]
        public async Task Tray_shakes_and_is_still_again()
        {
            var tray = new TrayViewModel { ShakingMode = 2, ShakingTime = 0 };
            var modes = new List<int>();
            // Subscribed before the shake starts, so modes receives every D2 value the device
            // reports during it.
            using var _ = Serial.SerialData.GetData<int>("D2").Subscribe(modes.Add);

            await tray.ShakeCommand.Execute();

            // The first D2 value seen must be the chosen mode 2, and once the command ends the
            // device must report 0 again.
            Assert.Equal(2, modes[0]);
            Assert.Equal(0, await Query<int>("D2"));
        }

        [Fact]
        public async Task Vial_moves_only_with_the_needle_up()
        {
            await Interface.MoveNeedle(0);
            await Interface.MoveVial(0);
            var tray = new TrayViewModel();
            // Activated by hand, as no view is loaded here to activate it.
            tray.Activator.Activate();

            tray.GotoPosition = 12;
            await Until(() => !tray.NeedleUp, "the needle shows down");
            // Go stays disabled while the needle shows down, even with a target set.
            Assert.False(CanRun(tray.MoveCommand));

            await Interface.MoveNeedle(50);
            await Until(() => CanRun(tray.MoveCommand), "Go enables with the needle up");
            await tray.MoveCommand.Execute();

            Assert.Equal(12, Latest(Interface.VialPosition));
            // After the move GotoPosition falls back to -1, which the test reads as the target
            // being cleared.
            await Until(() => tray.GotoPosition == -1, "the target clears");
        }

        [Fact]
        public async Task Valve_type_and_position()
        {
            // Valve at 1 gives the later check a known current position to compare GotoPosition
            // with.
            await Interface.MoveValve(1);
            var valve = new ValveViewModel();
            await Until(() => CanRun(valve.SetTypeCommand), "the type box enables");

            await valve.SetTypeCommand.Execute(6);
            await Until(() => valve.Type == 6 && valve.MaxPosition == 12, "type 6 with 12 positions");
            // A later request for type 9 must leave both the device's G4, answered as a quoted
            // string, and the view model at 6.
            await valve.SetTypeCommand.Execute(9);
            Assert.Equal("6", await Query<string>("G4"));
            Assert.Equal(6, valve.Type);

            // GotoPosition follows the current position 1, and Go stays disabled while the target
            // equals it.
            await Until(() => valve.GotoPosition == 1 && !CanRun(valve.GoCommand), "Go disables at the position");
            valve.GotoPosition = 5;
            Assert.True(CanRun(valve.GoCommand));
            await valve.GoCommand.Execute();
            Assert.Equal(5, Latest(Interface.ValvePosition));
            await Until(() => valve.Position == 5, "position 5 shows");

            // Restores type 0 on the shared device for the tests that follow.
            await valve.SetTypeCommand.Execute(0);
        }

        [Fact]
        public async Task Syringe_type_rates_and_position()
        {
            await Interface.MoveSyringe(0);
            var syringe = new SyringeViewModel();
            await Until(() => CanRun(syringe.SetTypeCommand), "the type box enables");

            await syringe.SetTypeCommand.Execute(1);
            // Type 1 must raise the maxima to 120 positions and a flow rate of 1000.
            await Until(() => syringe.MaxPosition == 120 && syringe.MaxFlowRate == 1000, "the big syringe's maxima");

            syringe.DrainFlowRate = 500;
            syringe.FillFlowRate = 400;
            syringe.GotoPosition = 100;
            await syringe.MoveCommand.Execute();

            Assert.Equal(100, Latest(Interface.SyringePosition));
            await Until(() => syringe.Position == 100, "position 100 shows");
            // H2 and H3 read back the drain and fill rates set above, in that order.
            Assert.Equal(500, await Query<int>("H2"));
            Assert.Equal(400, await Query<int>("H3"));

            await syringe.SetTypeCommand.Execute(0);
        }

        [Fact]
        public async Task Resets_bring_each_axis_home()
        {
            var reset = new ResetViewModel();
            var valve = new ValveViewModel();
            var syringe = new SyringeViewModel();

            await Interface.MoveNeedle(50);
            await reset.ResetNeedleCommand.Execute();
            Assert.Equal(0, Latest(Interface.NeedlePosition));

            // A vial away from home lifts the needle first; at home it is left as it is.
            await Interface.MoveVial(5);
            await Until(() => reset.VialPosition == 5, "vial 5");
            await reset.ResetVialCommand.Execute();
            // 7050 is the needle reading the needle test gets after going up, so the vial reset
            // lifted the needle before homing the vial.
            Assert.Equal(7050, Latest(Interface.NeedlePosition));
            Assert.Equal(0, Latest(Interface.VialPosition));
            await Interface.MoveNeedle(0);
            await reset.ResetVialCommand.Execute();
            Assert.Equal(0, Latest(Interface.NeedlePosition));

            await Interface.MoveValve(3);
            await Interface.MoveSyringe(300);
            await reset.ResetValveCommand.Execute();
            await reset.ResetSyringeCommand.Execute();
            // Valve and syringe both report 10001 from the device after reset, while their view
            // models must show position 1.
            Assert.Equal(10001, Latest(Interface.ValvePosition));
            Assert.Equal(10001, Latest(Interface.SyringePosition));
            await Until(() => valve.Position == 1 && syringe.Position == 1, "both show position 1");

            await Interface.MoveNeedle(50);
            await Interface.MoveValve(2);
            // ResetAll must home the raised needle and the moved valve in one command.
            await reset.ResetAllCommand.Execute();
            Assert.Equal(0, Latest(Interface.NeedlePosition));
            Assert.Equal(10001, Latest(Interface.ValvePosition));
        }
    }
}
