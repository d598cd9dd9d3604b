// Stand-in for the ReactiveUI.WPF package: the WPF services that ReactiveUI loads by itself from
// ReactiveUI.Wpf.Registrations when RxApp starts.
using System;
using System.ComponentModel;
using Expression = System.Linq.Expressions.Expression;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Splat;

namespace ReactiveUI.Wpf
{
    public class Registrations : IWantsToRegisterStuff
    {
        /// <summary>
        /// Unlike ReactiveUI's registrations, which still register the WPF services inside a
        /// unit-test runner and only skip the scheduler there, this stub registers nothing at all
        /// in that case.
        /// </summary>
        public void Register(Action<Func<object>, Type> registerFunction)
        {
            // A unit-test runner has no WPF, so nothing that touches a WPF type is registered there.
            if (ModeDetector.InUnitTestRunner())
                return;

            RegisterWpf(registerFunction);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterWpf(Action<Func<object>, Type> registerFunction)
        {
            registerFunction(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            registerFunction(() => new DependencyObjectObservableForProperty(), typeof(ICreatesObservableForProperty));
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            // ReactiveUI sets a WaitForDispatcherScheduler here; this stub posts through a
            // SynchronizationContextScheduler over the application's dispatcher, or the calling
            // thread's one when no application exists.
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new DispatcherSynchronizationContext(dispatcher));
        }
    }

    /// <summary>
    /// A view is active from Loaded until Unloaded.
    /// </summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) => typeof(FrameworkElement).IsAssignableFrom(view) ? 10 : 0;

        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is not FrameworkElement element)
                return Observable.Return(false);

            var loaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => element.Loaded += handler,
                    handler => element.Loaded -= handler)
                .Select(_ => true);
            var unloaded = Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler => element.Unloaded += handler,
                    handler => element.Unloaded -= handler)
                .Select(_ => false);
            return loaded.Merge(unloaded).StartWith(element.IsLoaded).DistinctUntilChanged();
        }
    }

    /// <summary>
    /// Notifies changes of a dependency property, found as the static field named after it.
    /// </summary>
    public class DependencyObjectObservableForProperty : ICreatesObservableForProperty
    {
        public int GetAffinityForObject(Type type, string propertyName, bool beforeChanged = false) =>
            !beforeChanged && typeof(DependencyObject).IsAssignableFrom(type) && FindProperty(type, propertyName) is not null ? 4 : 0;

        public IObservable<IObservedChange<object?, object?>> GetNotificationForProperty(
            object sender, Expression expression, string propertyName, bool beforeChanged = false, bool suppressWarnings = false)
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(FindProperty(sender.GetType(), propertyName), sender.GetType());
            return Observable.Create<IObservedChange<object?, object?>>(observer =>
            {
                EventHandler handler = (_, _) => observer.OnNext(new ObservedChange<object?, object?>(sender, expression, default));
                descriptor.AddValueChanged(sender, handler);
                return Disposable.Create(() => descriptor.RemoveValueChanged(sender, handler));
            });
        }

        private static DependencyProperty? FindProperty(Type type, string propertyName) =>
            type.GetField(propertyName + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                ?.GetValue(null) as DependencyProperty;
    }
}
