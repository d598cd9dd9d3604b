/*
 * Checks lower-level rules on the shared device: how the combined status ranks several conditions
 * at once, that two quick moves show as one Busy spell, and how the serial interface splits the
 * device's answer lines into integer, quoted-string and error streams. These tests write device
 * properties directly with WriteProperty and confirm them with Query, so they bypass every view
 * model except the status bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xunit;
using static AutosamplerControl.Tests.Autosampler;

namespace AutosamplerControl.Tests
{
    /// <summary>
    /// The rules the jobs rest on: the status tiers and the serial answers.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Calibrating must survive H1 being set to -1 and give way to Busy when K2 starts a wash;
        /// later moves clear the remaining conditions one at a time, first to Fault and then to
        /// Ready.
        /// </summary>
        [Fact]
        public async Task Status_tiers_put_busy_before_calibrating_before_fault()
        {
            var statusBar = new StatusBarViewModel();
            Serial.WriteProperty("G1", -2);
            // The pauses give the device time to take each write before Query reads it back.
            await Task.Delay(300);
            Assert.Equal(-2, await Query<int>("G1"));
            await Until(() => statusBar.Status == AutosamplerStatus.Calibrating, "Calibrating");

            Serial.WriteProperty("H1", -1);
            await Task.Delay(300);
            Assert.Equal(-1, await Query<int>("H1"));
            // The extra 150 ms lets any wrong switch away from Calibrating appear before the
            // check.
            await Task.Delay(150);
            Assert.Equal(AutosamplerStatus.Calibrating, statusBar.Status);

            Serial.WriteProperty("K2", 1);
            await Until(() => statusBar.Status == AutosamplerStatus.Busy, "Busy while washing");
            await Task.Delay(300);
            Assert.Equal(0, await Query<int>("K2"));

            await Interface.MoveValve(10001);
            await Until(() => statusBar.Status == AutosamplerStatus.Fault, "Fault");

            await Interface.MoveSyringe(10001);
            await Until(() => statusBar.Status == AutosamplerStatus.Ready, "Ready");
        }

        [Fact]
        public async Task Status_does_not_show_the_short_ready_between_two_moves()
        {
            await Interface.MoveValve(1);
            await Until(() => Latest(Interface.Status) == AutosamplerStatus.Ready, "Ready");
            var seen = new List<AutosamplerStatus>();
            using var _ = Interface.Status.Subscribe(seen.Add);

            // Both moves are awaited back to back on a pool thread, leaving only a short gap
            // between them.
            await Task.Run(async () =>
            {
                await Interface.MoveValve(2);
                await Interface.MoveValve(3);
            });
            await Until(() => seen.Last() == AutosamplerStatus.Ready, "Ready after the moves");

            // Exactly Ready, Busy, Ready must be seen: the brief Ready between the two moves is
            // not emitted.
            Assert.Equal(new[] { AutosamplerStatus.Ready, AutosamplerStatus.Busy, AutosamplerStatus.Ready }, seen);
        }

        [Fact]
        public async Task Serial_answers_split_into_int_quoted_and_error_data()
        {
            var lines = new List<string>();
            var data = new List<SerialDatum>();
            var errors = new List<SerialException>();
            using var rawSubscription = Serial.RawSerialData.Subscribe(lines.Add);
            using var dataSubscription = Serial.SerialData.Subscribe(data.Add);
            using var errorSubscription = Serial.SerialErrors.Subscribe(errors.Add);

            // F3 answers with a quoted value, E2 with an integer, and ZZ with an error.
            Serial.QueryProperty("F3");
            Serial.QueryProperty("E2");
            Serial.QueryProperty("ZZ");
            await Until(() => errors.Count > 0, "the error answer");

            // Raw lines are kept whole, trailing carriage return included, while the parsed F3
            // datum is the string 2.5 without quotes and E2 is the integer 0.
            Assert.Contains("<1 F3/\"2.5\"\r", lines);
            Assert.Contains("<1 E2=0\r", lines);
            Assert.Equal("2.5", data.First(datum => datum.Property == "F3").Data);
            Assert.Equal(0, data.First(datum => datum.Property == "E2").Data);
            // The error carries the property it answers, so it can be matched to the query that
            // caused it.
            Assert.Equal("ZZ", errors[0].Property);
            Assert.StartsWith("unknown property", errors[0].ErrorMessage);
        }
    }
}
