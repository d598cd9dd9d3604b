// Stand-in for the ReactiveUI.Fody package. There is no IL weaving: [Reactive] raises nothing, and
// ToPropertyEx makes a get-only auto-property return the latest value through its backing field.
using System;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reflection;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ObservableAsPropertyAttribute : Attribute
    {
    }

    public static class ObservableAsPropertyExtensions
    {
        public static ObservableAsPropertyHelper<TRet> ToPropertyEx<TObj, TRet>(
            this IObservable<TRet> item,
            TObj source,
            Expression<Func<TObj, TRet>> property,
            TRet initialValue = default!,
            bool deferSubscription = false,
            IScheduler? scheduler = null)
            where TObj : ReactiveObject
        {
            var propertyInfo = (PropertyInfo)((MemberExpression)property.Body).Member;
            var backingField = propertyInfo.DeclaringType!.GetField(
                $"<{propertyInfo.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new ArgumentException($"{propertyInfo.Name} is not an auto-property.", nameof(property));
            backingField.SetValue(source, initialValue);

            // The field takes each value on the scheduler, just before PropertyChanged is raised.
            return item.ObserveOn(scheduler ?? CurrentThreadScheduler.Instance)
                       .Do(value => backingField.SetValue(source, value))
                       .ToProperty(source, propertyInfo.Name, initialValue, deferSubscription, ImmediateScheduler.Instance);
        }
    }
}
