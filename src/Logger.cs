using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Customs.BravaRia
{
    /// <summary>
    /// Логгер для пакета BravaRia.
    /// </summary>
    internal static class Logger
    {
        static string LogTimeFormat = "dd.MM.yyyy HH:mm:ss.fff";
        static TextWriterTraceListener TraceListener;
        static TraceSwitch TraceLevelSwitch;

        /// <summary>
        /// Runs once per AppDomain, on the first log call. The file name includes today's date, so
        /// a process running past midnight keeps writing to the earlier day's file.
        /// </summary>
        static Logger()
        {
            TraceListener = new TextWriterTraceListener(Path.Combine(Path.GetTempPath(),
                string.Format("BravaRia-{0}.log", DateTime.Today.ToString("dd.MM.yyyy"))));
            TraceListener.Name = "BravaRiaTextLogger";
            TraceListener.TraceOutputOptions = TraceOptions.ThreadId | TraceOptions.DateTime;
            Configuration.ConfigManager configCommon = Configuration.ConfigManager.OpenCommon();
            // The verbosity comes from the common configuration, read once here. Later changes to
            // the configuration take effect only after a restart.
            TraceLevelSwitch = new TraceSwitch("TraceLevelSwitch", "Trace Level Switch", configCommon.Root.TraceLevel);
            Trace.Listeners.Add(TraceListener);
            // Every write is flushed at once, so the log stays complete if the process ends
            // abruptly.
            Trace.AutoFlush = true;
            Trace.WriteLine("");
            Info("Запись событий начата");
        }

        /// <summary>
        /// Записать сообщение в лог.
        /// </summary>
        /// <param name="message">Строка помещаемая в лог.</param>
        internal static void Info(string message)
        {
            try
            {
                // Logging failures are swallowed so that they never interrupt cryptographic
                // operations.
                Trace.WriteLineIf(TraceLevelSwitch.TraceInfo, string.Format("{0} INFO {1}[{2}]: {3}",
                DateTime.Now.ToString(LogTimeFormat), Process.GetCurrentProcess().ProcessName, Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        /// <summary>
        /// Записать сообщение в лог.
        /// </summary>
        /// <param name="format">Строка форматирования.</param>
        /// <param name="args">Объекты для форматирования.</param>
        internal static void Info(string format, params object[] args)
        {
            // string.Format runs outside the try block, so a malformed format string or missing
            // arguments throw to the caller.
            Info(string.Format(format, args));
        }

        /// <summary>
        /// Записать текст преупреждения в лог.
        /// </summary>
        /// <param name="message">Строка помещаемая в лог.</param>
        internal static void Warning(string message)
        {
            try
            {
                Trace.WriteLineIf(TraceLevelSwitch.TraceWarning, string.Format("{0} WARNING {1}[{2}]: {3}",
                DateTime.Now.ToString(LogTimeFormat), Process.GetCurrentProcess().ProcessName, Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        /// <summary>
        /// Записать текст преупреждения в лог.
        /// </summary>
        /// <param name="format">Строка форматирования.</param>
        /// <param name="args">Объекты для форматирования.</param>
        internal static void Warning(string format, params object[] args)
        {
            Warning(string.Format(format, args));
        }

        /// <summary>
        /// Записать сообщение об ошибке в лог.
        /// </summary>
        /// <param name="message">Строка помещаемая в лог.</param>
        internal static void Error(string message)
        {
            try
            {
                Trace.WriteLineIf(TraceLevelSwitch.TraceError, string.Format("{0} ERROR {1}[{2}]: {3}",
                DateTime.Now.ToString(LogTimeFormat), Process.GetCurrentProcess().ProcessName, Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        /// <summary>
        /// Записать сообщение об ошибке в лог.
        /// </summary>
        /// <param name="format">Строка форматирования.</param>
        /// <param name="args">Объекты для форматирования.</param>
        internal static void Error(string format, params object[] args)
        {
            Error(string.Format(format, args));
        }

        #region Debug
        /// <summary>
        /// Записать в лог информацию для отладки.
        /// </summary>
        /// <param name="message">Строка помещаемая в лог.</param>
        internal static void Debug(string message)
        {
            try
            {
                Trace.WriteLineIf(TraceLevelSwitch.TraceVerbose, string.Format("{0} DEBUG {1}[{2}]: {3}",
                DateTime.Now.ToString(LogTimeFormat), Process.GetCurrentProcess().ProcessName, Thread.CurrentThread.ManagedThreadId, message));
            }
            catch { }
        }

        /// <summary>
        /// Записать в лог информацию для отладки.
        /// </summary>
        /// <param name="format">Строка форматирования.</param>
        /// <param name="args">Объекты для форматирования.</param>
        internal static void Debug(string format, params object[] args)
        {
            Debug(string.Format(format, args));
        }
        #endregion
    }
}
