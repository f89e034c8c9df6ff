/*
 * Replaces Unity's log handler with a wrapper that forwards every message to the previous handler
 * and also saves each exception's text to a numbered file in an Exceptions folder.
 */
using System;
using System.IO;
using UnityEngine;

public class ErrorHandler : MonoBehaviour
{
    private void Awake()
    {
        Debug.unityLogger.logHandler = new ExceptionHandler(Debug.unityLogger.logHandler);
    }

    public class ExceptionHandler : ILogHandler
    {
        private ILogHandler defaultLogHandler;
        public ExceptionHandler(ILogHandler defaultLogHandler)
        {
            this.defaultLogHandler = defaultLogHandler;
        }

        /// <summary>
        /// Restores the default handler while logging so Debug.LogException does not re-enter this
        /// method, then puts this wrapper back.
        /// </summary>
        public void LogException(Exception exception, UnityEngine.Object context)
        {
            Debug.unityLogger.logHandler = this.defaultLogHandler;

            Debug.LogException(exception);
            WriteException(exception);

            Debug.unityLogger.logHandler = this;
        }
        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        {
            Debug.unityLogger.logHandler = this.defaultLogHandler;

            Debug.LogFormat(logType, LogOption.None, context, format, args);

            Debug.unityLogger.logHandler = this;
        }
        public void WriteException(Exception e)
        {
            if (!Directory.Exists("Exceptions"))
            {
                Directory.CreateDirectory("Exceptions");
            }
            int i = 1;
            // Takes the first free number: with Exception 1 and Exception 2 present, the new file
            // is Exception 3. Paths are relative to the working directory.
            while (File.Exists(string.Format("Exceptions/Exception {0}", i)))
            {
                i++;
            }
            File.WriteAllText(string.Format("Exceptions/Exception {0}", i), e.ToString());
        }
    }
}
