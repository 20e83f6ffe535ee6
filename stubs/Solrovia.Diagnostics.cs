// Stand-in for the maker's Solrovia.Diagnostics library: a logger over log4net and a debugger alert.
using System;
using System.Diagnostics;
using log4net;

namespace Solrovia.Diagnostics
{
    public class SolroviaLogger
    {
        [ThreadStatic]
        private static int stackDisabledCount;
        private readonly ILog log;

        private SolroviaLogger(ILog log)
        {
            this.log = log;
        }

        public static SolroviaLogger GetLogger(Type type)
        {
            return new SolroviaLogger(LogManager.GetLogger(type));
        }

        /// <summary>
        /// While the returned object is not disposed, errors on this thread are logged with the
        /// exception's message and without its stack trace.
        /// </summary>
        public static IDisposable DisableLoggingStackForVerboseExceptions()
        {
            stackDisabledCount++;
            return new StackEnabler();
        }

        public bool IsDebugEnabled
        {
            get { return log.IsDebugEnabled; }
        }

        public void Debug(Func<string> message)
        {
            if (log.IsDebugEnabled)
                log.Debug(message());
        }

        public void DebugFormat(string format, params object[] args)
        {
            log.DebugFormat(format, args);
        }

        public void InfoFormat(string format, params object[] args)
        {
            log.InfoFormat(format, args);
        }

        public void InfoFormat(int eventId, string format, params object[] args)
        {
            log.InfoFormat(withEventId(eventId, format), args);
        }

        public void WarnFormat(string format, params object[] args)
        {
            log.WarnFormat(format, args);
        }

        public void ErrorFormat(string format, params object[] args)
        {
            log.ErrorFormat(format, args);
        }

        public void ErrorFormat(int eventId, string format, params object[] args)
        {
            log.ErrorFormat(withEventId(eventId, format), args);
        }

        public void Error(string message, Exception exception)
        {
            if (stackDisabledCount > 0)
                log.Error(message + ": " + exception.Message);
            else
                log.Error(message, exception);
        }

        public void Error(int eventId, string message, Exception exception)
        {
            Error(withEventId(eventId, message), exception);
        }

        private static string withEventId(int eventId, string text)
        {
            return "[" + eventId + "] " + text;
        }

        private class StackEnabler : IDisposable
        {
            public void Dispose()
            {
                stackDisabledCount--;
            }
        }
    }

    public static class DebuggingAsserter<T>
    {
        public static void DisplayAlertIfDebuggee(T instance)
        {
            if (Debugger.IsAttached)
                System.Diagnostics.Debug.Fail(typeof(T).Name + " was not disposed: " + instance);
        }
    }
}
