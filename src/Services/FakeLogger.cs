/*
 * Implements ILogger<T> by writing each message to the console as the bracketed level followed by
 * the formatter's text, with every level enabled.
 */
using Microsoft.Extensions.Logging;
using System;

namespace PigViewAnalytics.Core.Services
{
    public class FakeLogger<T> : ILogger<T>
    {
        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel,
                                 EventId eventId,
                                 TState state,
                                 Exception exception,
                                 Func<TState, Exception, string> formatter)
        {
            // Any exception appears only if the supplied formatter includes it.
            Console.WriteLine($"[{logLevel}] {formatter(state, exception)}");
        }
    }
}
