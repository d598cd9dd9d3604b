/*
 * Finds the autosampler by sending an identity query to each serial port, then sends it text
 * commands and turns its replies into observable streams. Writes and queries are queued on one
 * event-loop thread, so they go out in order with a short pause after each. Incoming characters
 * are split into lines at carriage returns, shared among subscribers, and parsed into SerialDatum
 * or SerialException objects. Pollers re-send a query on a timer, and the answers arrive on the
 * data streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using NLog;
using ReactiveUI;
using Observable = System.Reactive.Linq.Observable;


namespace AutosamplerControl
{
    public class SerialInterface : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly SerialPort _serialPort;
        /// <summary>
        /// Dedicated thread that runs queued writes one at a time, in the order they were
        /// scheduled.
        /// </summary>
        private readonly EventLoopScheduler _writeLoop = new EventLoopScheduler();

        private const int PollDelay = 10;

        public SerialInterface(string name)
        {
            var port = GetSerialPortByName(name);

            // SerialPortNotFound ends the process, so the assignment below only runs once a port
            // was found.
            if (port is null) SerialPortNotFound();
            _serialPort = port;

            Logger.Info("Found device at {$port}", _serialPort.PortName);

            // Scan adds each character to the current list and, on '\r', returns a new empty list.
            // The previous emission is that same list object, so Buffer(2,1) sees the finished
            // line beside an empty list. For A, B, \r the pairs are (AB, AB) and (AB\r, empty), so
            // only the second passes and yields "AB\r" with its carriage return kept. Publish and
            // RefCount share one event subscription.
            RawSerialData = Observable
                .FromEventPattern<SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>(
                    handler => _serialPort.DataReceived += handler,
                    handler => _serialPort.DataReceived -= handler)
                .SelectMany(_ => _serialPort.ReadExisting().ToObservable())
                .Scan(new List<char>(), (list, letter) =>
                {
                    list.Add(letter);
                    if (letter == '\r') list = new List<char>();
                    return list;
                })
                .Buffer(2, 1)
                .Where(bufferedList => bufferedList[1].Count == 0)
                .Select(bufferedList => new string(bufferedList[0].ToArray()))
                .Publish()
                .RefCount();

            // Each line is parsed once per stream, and OfType keeps only the matching result type.
            SerialData = RawSerialData
                .Select(ToSerialDatum)
                .OfType<SerialDatum>();

            SerialErrors = RawSerialData
                .Select(ToSerialDatum)
                .OfType<SerialException>();
        }

        public IObservable<string> RawSerialData { get; }
        public IObservable<SerialDatum> SerialData { get; }
        public IObservable<SerialException> SerialErrors { get; }

        /// <summary>
        /// Returns the first port whose reply is the echoed query followed by the quoted name.
        /// Ports that reply otherwise, or fail to open, write or read within 250 ms, are disposed
        /// and skipped. Returns null if no port matches.
        /// </summary>
        private static SerialPort? GetSerialPortByName(string name)
        {
            SerialPort? port = null;
            foreach (var portName in SerialPort.GetPortNames())
            {
                try
                {
                    port = new SerialPort
                    {
                        PortName = portName,
                        BaudRate = 115200,
                        Encoding = Encoding.ASCII,
                        NewLine = "\r",
                        ReadTimeout = 250,
                        WriteTimeout = 250
                    };
                    port.Open();
                    port.WriteLine(">1 A0#");
                    if (port.ReadLine() == "<1 A0#\"" + name + "\"") return port;
                    port.Dispose();
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException ||
                                          e is InvalidOperationException || e is TimeoutException)
                {
                    port?.Dispose();
                }
            }

            return null;
        }

        private static void SerialPortNotFound()
        {
            MessageBox.Show(
                "The device cannot be found. Please plug in the device and relaunch the application.",
                "Device Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
            Environment.Exit(0);
        }

        public void WriteProperty(string name, int value)
        {
            _writeLoop.Schedule(() =>
            {
                _serialPort.WriteLine($">1 {name}={value}");
                Thread.Sleep(PollDelay);
            });
        }

        /// <summary>
        /// The value is rounded to two decimals away from zero inside the queued action and written
        /// in the invariant culture, so 0.125 goes out as &gt;1 name/"0.13".
        /// </summary>
        public void WriteProperty(string name, double value)
        {
            _writeLoop.Schedule(() =>
            {
                value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
                _serialPort.WriteLine($">1 {name}/\"{value.ToString(CultureInfo.InvariantCulture)}\"");
                Thread.Sleep(PollDelay);
            });
        }

        public void WriteProperty(string name, string value)
        {
            _writeLoop.Schedule(() =>
            {
                _serialPort.WriteLine($">1 {name}/\"{value}\"");
                Thread.Sleep(PollDelay);
            });
        }

        public void QueryProperty(string name)
        {
            _writeLoop.Schedule(() =>
            {
                _serialPort.WriteLine($">1 {name}?");
                Thread.Sleep(PollDelay);
            });
        }

        /// <summary>
        /// The returned sequence never emits. Subscribing starts a timer that queues a query every
        /// millisBetweenPoll milliseconds, and disposing the subscription stops it.
        /// </summary>
        public IObservable<T> GetPoller<T>(string property, long millisBetweenPoll)
        {
            return Observable
                .Using(() =>
                        Observable.Interval(TimeSpan.FromMilliseconds(millisBetweenPoll))
                            .ObserveOn(RxApp.TaskpoolScheduler)
                            .Subscribe(_ => QueryProperty(property)),
                    _ => Observable.Never<T>());
        }

        /// <summary>
        /// The first marker found decides the parse: '!' gives an error, a quote gives text, and
        /// otherwise the text after '=' is parsed as an integer. For &lt;1 AB/"12.5"\r the quote is
        /// at 6, so the property is AB and the data is 12.5 without the closing quote and carriage
        /// return. For &lt;1 AB=42\r, int.Parse treats the carriage return as trailing white space
        /// and gives 42.
        /// </summary>
        private static object ToSerialDatum(string dataString)
        {
            var exIndex = dataString.IndexOf('!');
            if (exIndex != -1)
                return new SerialException(dataString.Substring(exIndex - 2, 2),
                    dataString.Substring(exIndex + 1));

            var qIndex = dataString.IndexOf('"');
            if (qIndex != -1)
                return new SerialDatum
                {
                    Property = dataString.Substring(qIndex - 3, 2),
                    Data = dataString.Substring(qIndex + 1, dataString.Length - (qIndex + 3))
                };

            var eqIndex = dataString.IndexOf('=');
            return new SerialDatum
            {
                Property = dataString.Substring(eqIndex - 2, 2),
                Data = int.Parse(dataString.Substring(eqIndex + 1))
            };
        }

        /// <summary>
        /// The port is closed on the write loop, after the writes still queued there, and the loop
        /// then ends.
        /// </summary>
        public void Dispose()
        {
            _writeLoop?.Schedule(() =>
            {
                _serialPort?.Dispose();
                _writeLoop.Dispose();
            });
        }
    }
}
