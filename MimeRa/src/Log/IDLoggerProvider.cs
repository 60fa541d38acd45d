using Microsoft.Extensions.Logging;

namespace MimeRa.Log
{
    public class IDLoggerProvider :ILoggerProvider
    {
        private readonly LogLevel minLogLevel;

        /// <summary>
        ///  Default constructor
        /// </summary>
        /// <param name="minLogLevel"></param>
        public IDLoggerProvider(LogLevel minLogLevel)
        {
            this.minLogLevel = minLogLevel;
        }


        /// <summary>
        ///  Create log information
        /// </summary>
        /// <param name="categoryName"></param>
        /// <returns></returns>
        public ILogger CreateLogger(string categoryName)
        {
            return new IDLogger(categoryName, minLogLevel);
        }

        public void Dispose()
        {

        }
    }
}
