using System;
using System.Globalization;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Splat;
using Xunit;

// One device and one interface serve every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutosamplerControl.Tests
{
    /// <summary>
    /// The interface, registered in Splat as App.xaml.cs registers it, and waits on the device.
    /// </summary>
    internal static class Autosampler
    {
        private static readonly Lazy<AutosamplerInterface> Shared = new Lazy<AutosamplerInterface>(() =>
        {
            var autosampler = (AutosamplerInterface)Locator.Current.GetService(typeof(IAutosamplerInterface));
            // The program's AppViewModel follows the status from the start, which keeps the serial
            // link listened to.
            autosampler.Status.Subscribe();
            return autosampler;
        });

        [ModuleInitializer]
        internal static void Register() =>
            Locator.CurrentMutable.RegisterLazySingleton(() => new AutosamplerInterface(), typeof(IAutosamplerInterface));

        public static AutosamplerInterface Interface => Shared.Value;

        public static SerialInterface Serial => (SerialInterface)typeof(AutosamplerInterface)
            .GetField("_interface", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Interface);

        /// <summary>
        /// The device's answer to a query of the property.
        /// </summary>
        public static async Task<T> Query<T>(string property)
        {
            var answer = Serial.SerialData.GetData<T>(property).FirstAsync().Timeout(TimeSpan.FromSeconds(5)).ToTask();
            Serial.QueryProperty(property);
            return await answer;
        }

        /// <summary>
        /// The last value the interface has seen.
        /// </summary>
        public static T Latest<T>(IObservable<T> values) => values.FirstAsync().Timeout(TimeSpan.FromSeconds(5)).Wait();

        /// <summary>
        /// Runs the steps as on a machine whose numbers use a decimal comma.
        /// </summary>
        public static async Task WithDecimalComma(Func<Task> steps)
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try { await steps(); }
            finally { CultureInfo.DefaultThreadCurrentCulture = culture; }
        }

        public static bool CanRun(ICommand command) => command.CanExecute(null);

        public static async Task Until(Func<bool> condition, string what)
        {
            for (var waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < 10000, "Timed out waiting until " + what);
                await Task.Delay(20);
            }
        }
    }
}
