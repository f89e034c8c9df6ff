// Stands in for the Unity engine (not on these machines): logging through a replaceable log handler
// that writes to the console, Gizmos that draw nothing (there is no editor), and the inspector attributes.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity's LogType also has Assert, Warning and Exception, and numbers its members differently;
    /// this stub defines only Error and Log.
    /// </summary>
    public enum LogType
    {
        Error,
        Log
    }

    public enum LogOption
    {
        None
    }

    public interface ILogHandler
    {
        void LogFormat(LogType logType, Object context, string format, params object[] args);
        void LogException(Exception exception, Object context);
    }

    public class Logger
    {
        public ILogHandler logHandler;

        public Logger(ILogHandler logHandler) { this.logHandler = logHandler; }
    }

    public static class Debug
    {
        private class ConsoleLogHandler : ILogHandler
        {
            public void LogFormat(LogType logType, Object context, string format, params object[] args)
            {
                Console.WriteLine(logType == LogType.Log ? string.Format(format, args) : logType + ": " + string.Format(format, args));
            }

            public void LogException(Exception exception, Object context)
            {
                Console.Error.WriteLine(exception);
            }
        }

        public static Logger unityLogger { get; } = new Logger(new ConsoleLogHandler());

        public static void Log(object message) => unityLogger.logHandler.LogFormat(LogType.Log, null, "{0}", message);

        public static void LogError(object message) => unityLogger.logHandler.LogFormat(LogType.Error, null, "{0}", message);

        public static void LogException(Exception exception) => unityLogger.logHandler.LogException(exception, null);

        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args) =>
            unityLogger.logHandler.LogFormat(logType, context, format, args);
    }

    public static class Gizmos
    {
        public static Color color { get; set; }

        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class MinAttribute : Attribute
    {
        /// <summary>
        /// The min argument is dropped here, while Unity's MinAttribute keeps it in a min field.
        /// </summary>
        public MinAttribute(float min) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent, Type requiredComponent2 = null) { }
    }
}
