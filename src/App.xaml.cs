/*
 * Sets up Splat at startup: views in the calling assembly are registered for their view models,
 * and one AutosamplerInterface is created lazily on first request.
 */
using System.Reflection;
using System.Windows;
using ReactiveUI;
using Splat;

namespace AutosamplerControl {
    /// <summary>
    ///     Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        public App() {
            Locator.CurrentMutable.RegisterViewsForViewModels(Assembly.GetCallingAssembly());
            Locator.CurrentMutable.RegisterLazySingleton(() => new AutosamplerInterface(), typeof(IAutosamplerInterface));
        }
    }
}
