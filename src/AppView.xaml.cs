/*
 * Main window: it creates its own AppViewModel, and on each activation hands every child view a
 * fresh view model.
 */
using ReactiveUI;

namespace AutosamplerControl {
    /// <summary>
    ///     Interaction logic for AppView.xaml
    /// </summary>
    public partial class AppView : ReactiveWindow<AppViewModel> {
        public AppView() {
            InitializeComponent();
            ViewModel = new AppViewModel();
            this.WhenActivated(
                disposer => {
                    StatusBar.ViewModel = new StatusBarViewModel();
                    Needle.ViewModel = new NeedleViewModel();
                    Valve.ViewModel = new ValveViewModel();
                    Syringe.ViewModel = new SyringeViewModel();
                    Reset.ViewModel = new ResetViewModel();
                    // Tray and Vial get the same TrayViewModel instance, so both views read and
                    // write one shared state.
                    var trayViewModel = new TrayViewModel();
                    Tray.ViewModel = trayViewModel;
                    Vial.ViewModel = trayViewModel;
                });
        }
    }
}
