using Microsoft.Extensions.Logging;

namespace MimeRa.Log
{
    public class IDLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly LogLevel _minLogLevel;

        /// <summary>
        ///  default constructor
        /// </summary>
        /// <param name="categoryName"></param>
        /// <param name="minLogLevel"></param>
        public IDLogger(string categoryName, LogLevel minLogLevel)
        {
            _categoryName = categoryName;
            _minLogLevel = minLogLevel;
        }


        /// <summary>
        ///  Default BeginScope
        /// </summary>
        /// <typeparam name="TState"></typeparam>
        /// <param name="state"></param>
        /// <returns></returns>
        public IDisposable BeginScope<TState>(TState state)
        {
            return null;
        }


        /// <summary>
        ///  Check whether logLevel is higher than setting log level
        /// </summary>
        /// <param name="logLevel"></param>
        /// <returns></returns>
        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel >= _minLogLevel;
        }


        /// <summary>
        ///  Save log information to log file
        /// </summary>
        /// <typeparam name="TState"></typeparam>
        /// <param name="logLevel"></param>
        /// <param name="eventId"></param>
        /// <param name="state"></param>
        /// <param name="exception"></param>
        /// <param name="formatter"></param>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            try
            {
                if (!IsEnabled(logLevel))
                    return;

                string messageText = string.Format($"{DateTime.Now.ToString("g")} ");
                messageText += formatter(state, exception);
                messageText += exception != null ? $"{Environment.NewLine}{exception.Message}{Environment.NewLine}{exception.StackTrace}" : "";
                File.AppendAllText(GetFilePath(logLevel), $"[{logLevel}] ({_categoryName})\n {messageText}\n\n");
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Get File info of log
        /// </summary>
        /// <param name="logLevel"></param>
        /// <returns></returns>
        private string GetFilePath(LogLevel logLevel)
        {
            string path = string.Empty;
            string filename = string.Empty;

            if (logLevel <= LogLevel.Warning)//Trace, Debug, Information, Warning
                filename = "InformationLog.txt";
            else
                filename = "ErrorLog.txt"; // Error, Critical


            try
            {
                // Check MimeRa\API\MimeRa\DeveloperLog
                DirectoryInfo directory = new System.IO.DirectoryInfo(AppContext.BaseDirectory);

                if (directory.Name == "API" && directory.Parent.Name.StartsWith("MimeRa"))
                {
                    string BaseAppPath = directory.Parent.Parent.FullName;
                    path = Path.Combine(BaseAppPath, "DeveloperLog");
                } 
                else
                {
                    path = Path.Combine(AppContext.BaseDirectory, "DeveloperLog");
                }
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                path = "";
            }

            return Path.Combine(path, filename); ;

        }
    }
}
