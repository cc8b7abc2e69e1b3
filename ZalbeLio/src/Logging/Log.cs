/*
 * Writes timestamped log lines to debug output and appends them to an event log file in an
 * ExceptionLogs folder beside the executable. LogText formats each line with the thread id, and
 * the thread name if it has one. The LogException overloads build the text first, and the
 * WebException one adds status code, URI and body of an HTTP response. The level threshold starts
 * as Undefined and becomes None on the first check, so only levels ordered at or above None are
 * written.
 */
using System;
using System.Reflection;
using System.Web;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Windows.Forms;


namespace ZalbeLio.Logging
{
	public static class Log
	{
		/// <summary>
		/// Threshold each message level is compared against; Undefined means it has not been set
		/// yet.
		/// </summary>
		static private LogLevel minLogLevel = LogLevel.Undefined;
		static public string AppEXE
		{
			get
			{
			    var ret = Assembly.GetExecutingAssembly().GetName().CodeBase;
			    if(ret.ToLower().StartsWith("file:"))
			        ret = new Uri(ret).LocalPath;
			    return ret.Replace("/", Path.DirectorySeparatorChar.ToString());
			}
		}
		static public string AppPath
		{
			get
			{
				return Path.GetDirectoryName(AppEXE);
			}
		}

		static bool CheckMinLogLevel(LogLevel aLogLevel)
		{
			if(minLogLevel == LogLevel.Undefined)
			{
				minLogLevel = LogLevel.None;
			 }
			 // Relies on the numeric order of LogLevel values.
			 return aLogLevel >= minLogLevel;
		}

		public static void LogText(LogLevel aLogLevel, string aLogText)
		{			
			if (CheckMinLogLevel(aLogLevel))
			{
                string logString;
			    // A named thread gives "[12 - Worker] <date> <time> Error: text", and an unnamed
			    // one gives "[12] <date> <time> Error: text".
			    if (!String.IsNullOrEmpty(Thread.CurrentThread.Name))
			    {
			        logString = String.Format("[{3} - {4}] {0} {1}: {2}\r\n", 
                        System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString(), 
                        aLogLevel, 
                        aLogText, 
                        Thread.CurrentThread.ManagedThreadId, Thread.CurrentThread.Name);
			    }
			    else
			    {
                    logString = String.Format("[{3}] {0} {1}: {2}\r\n", 
                        System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString(), 
                        aLogLevel, 
                        aLogText, 
                        Thread.CurrentThread.ManagedThreadId);
			    }
                Debug.Write(logString);
                // Path is <exe folder>\ExceptionLogs\<exe name>-Event.log; if the folder does not
                // exist the append fails in the catch below and the line only reaches debug
                // output.
                var fileName = Path.Combine(
                    Path.Combine(
                        Path.GetDirectoryName(Application.ExecutablePath),
                        "ExceptionLogs"
                        ), Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "-Event.log"
                );
				
                // The string literal is interned, so every writer in the process takes the same
                // lock, and file errors are swallowed so logging never throws.
                lock ("DEBUG_LOG")
                {
                    try
                    {
                        File.AppendAllText(fileName, logString);
                    }
                    catch (Exception)
                    {
                    }
                }
			}
		}

		public static void LogException(LogLevel aLogLevel, string aLogText, WebException aException)
		{
			var logText = aLogText + "\r\n" + aException.Message + "\r\n";

            if (aException.Response is HttpWebResponse)
            {
                var response = (HttpWebResponse) aException.Response;
                logText += String.Format("WebException {0} called {1}\r\n", response.StatusCode, response.ResponseUri);

                var stream = response.GetResponseStream();

                // The body is read only from a seekable, non-empty stream and is rewound
                // afterwards so it can be read again from the same response.
                if (stream != null && (stream.CanSeek && stream.Length > 0))
                {
                    var buffer = new Byte[stream.Length];
                    stream.Read(buffer, 0, Convert.ToInt32(stream.Length));
                    stream.Seek(0, SeekOrigin.Begin);

                    var responseString = Encoding.UTF8.GetString(buffer).Trim();
                    logText += String.Format("Response is {0}", responseString);
                }
            }
            LogText(aLogLevel, logText);
		}
		
		public static void LogException(LogLevel aLogLevel, string aLogText, Exception aException)
		{
			var logText = aLogText + "\r\n";
			logText += aException.Message + "\r\n";
			// Only Message is logged, not the stack trace or inner exceptions.
			LogText(aLogLevel, logText);
		}
	}
}
