using Microsoft.Extensions.Logging;

namespace Administration.Data.Tests
{
    // A logger that keeps each message, for the tests that a failure is logged.
    internal class ListLogger<T> : ILogger<T>
    {
        public List<string> Messages { get; } = new();

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level is enabled, so no message is filtered out before Log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Only the formatted text is kept; the level, event id and exception are dropped.
            Messages.Add(formatter(state, exception));
        }
    }
}
