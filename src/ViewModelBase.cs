/*
 * Base for the view models: each one gets a ViewModelActivator, a CompositeDisposable for its
 * subscriptions, and the IAutosamplerInterface resolved through Splat. That interface's Status
 * stream feeds the Status property on the main-thread scheduler.
 */
using System;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Splat;

namespace AutosamplerControl {
    public class ViewModelBase : ReactiveObject, IActivatableViewModel, IDisposable {
        public ViewModelBase() {
            Activator = new ViewModelActivator();
            Disposer = new CompositeDisposable();
            // Depends on App registering IAutosamplerInterface before any view model is
            // constructed.
            Interface = (IAutosamplerInterface) Locator.Current.GetService(typeof(IAutosamplerInterface));
            Interface.Status.ToPropertyEx(this, x => x.Status, scheduler: RxApp.MainThreadScheduler);
        }

        public ViewModelActivator Activator { get; }
        protected CompositeDisposable Disposer { get; }

        protected IAutosamplerInterface Interface { get; }

        [ObservableAsProperty]
        public AutosamplerStatus Status { get; }

        /// <summary>
        /// Only the disposing path releases Disposer, so subscriptions added there end when
        /// Dispose() is called.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing)
                Disposer.Dispose();
        }

        #region IDisposable Members

        //IDisposable Members
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
