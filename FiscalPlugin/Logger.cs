/*
 * A lazily created single Logger forwards messages to the host's PluginContext.Log. It adds
 * helpers that print byte arrays as space-separated hex and that log an exception together with
 * its whole chain of inner exceptions.
 */
using Resto.Front.Api;
using System;

namespace FiscalPlugin
{
    public class Logger
    {
        private static Logger logger;

        private Logger()
        {
        }

        public static Logger GetLogger()
        {
            if (logger == null)
                logger = new Logger();
            return logger;
        }

        public void LogBytes(byte[] data, bool isWrite)
        {
            // BitConverter yields dash-separated pairs, so the bytes 0x1B, 0x40 become "1B-40" and
            // are logged as "Write: 1B 40" or "Read: 1B 40" depending on isWrite.
            string text = BitConverter.ToString(data).Replace("-", " ");
            PluginContext.Log.Info((isWrite ? "Write: " : "Read: ") + text);
        }

        public void LogBytes(byte[] data, string prefix)
        {
            string hex = BitConverter.ToString(data).Replace("-", " ");
            PluginContext.Log.Info($"{prefix} {hex}");
        }

        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void InfoFormat(string message, object arg)
        {
            PluginContext.Log.InfoFormat(message, arg);
        }

        public void InfoFormat(string format, object arg0, object arg1)
        {
        }

        public void InfoFormat(string format, object arg0, object arg1, object arg2)
        {
        }

        public void InfoFormat(string format, params object[] args)
        {
        }

        /// <summary>
        /// A null message is dropped instead of being passed to the host log, so callers may pass
        /// optional text without checking it.
        /// </summary>
        public void Error(string message)
        {
            if (message == null)
                return;
            PluginContext.Log.Error(message);
        }

        /// <summary>
        /// Recurses through InnerException, so the message and stack trace of each nested exception
        /// are written, outermost first.
        /// </summary>
        public void LogException(Exception ex)
        {
            PluginContext.Log.Error(ex.Message);
            PluginContext.Log.Error(ex.StackTrace);
            if (ex.InnerException != null)
                LogException(ex.InnerException);
        }
    }
}
