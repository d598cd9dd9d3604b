/*
 * Pairs a property name with an untyped payload, and GetData picks one property out of a datum
 * stream and casts each payload to T. SerialException keeps the property and message and joins
 * them as "property, message".
 */
namespace AutosamplerControl
{
  using System;
  using System.Reactive.Linq;

  public class SerialDatum
  {
    public string Property { get; set; }

    public object Data { get; set; }
  }

  public static class SerialDataExtensions
  {
    public static IObservable<T> GetData<T>(this IObservable<SerialDatum> data, string property)
    {
      return data
        .Where(datum => datum.Property == property)
        .Select(datum => (T)datum.Data);
    }
  }

  public class SerialException : Exception
  {
    public SerialException(string property, string errorMessage)
      : base($"{property}, {errorMessage}")
    {
      this.Property = property;
      this.ErrorMessage = errorMessage;
    }

    public string Property { get; set; }

    public string ErrorMessage { get; set; }
  }
}
