/*
 * Installs one process-wide trace listener that writes to a size-limited log file and prefixes
 * each message with the time and the calling class and method. InstallLogger must be called once
 * before tracing. It builds a single Logger whose constructor adds the listener to
 * Trace.Listeners, so every Trace write in the process passes through formatLogInfo.
 */
using System;
using System.IO;
using System.Diagnostics;

// Logger for write log file
namespace Rentania.XMLengine.Lib
{ 
	/// <summary>
	/// a simple class for logger defination
	/// </summary>
	internal class Logger
	{
		protected string m_logName = string.Empty;
		protected TextWriterTraceListener m_fileLogger = null;
		protected static Logger instance = null;
		protected  Logger(string logName)
		{			
			m_logName = logName;
			m_fileLogger = new TraceListener(logName, "textlogger");
			// Adding to the global Trace.Listeners is what routes all Trace output into this file.
			Trace.Listeners.Add(m_fileLogger);
		}
		/// <summary>
		/// clearlog the previous log and create a new one
		/// </summary>
		public static void InstallLogger(string logName)
		{
			// Later calls are ignored even with a different name, so the first log name wins.
			if(instance == null)
			{
				instance = new Logger(logName);
			}
		}
		/// <summary>
		/// get the log file name
		/// </summary>
		public static string GetLogFileName()
		{
			// For example, an app domain named "Server.exe" gets "Server.exe.log".
			return AppDomain.CurrentDomain.FriendlyName + ".log";
		}
	}

	/// <summary>
	/// customized TraceLister class based on TextWriterTracelistener
	/// </summary>
	public class TraceListener:TextWriterTraceListener
	{
		protected const string m_mark = " | ";
		protected const long m_logFileLength = 1000000;
		protected const int  m_maxFileCount = 200;

		public TraceListener(Stream stream, string name):base(stream, name)
		{ 
		}
		public TraceListener(Stream stream):base(stream)
		{ 
		}
		public TraceListener(string fileName, string name)
		{
			initializeCustimizedWriter(fileName);
			this.Name = name;
		}
		public TraceListener(string fileName)
		{
			initializeCustimizedWriter(fileName);
		}
		public TraceListener(TextWriter writer, string name):base(writer, name)
		{ 
		}
		public TraceListener(TextWriter writer):base(writer)
		{ 
		}
		/// <summary>
		/// Each Write is formatted separately, so several Writes that build one line each get their
		/// own timestamp and caller.
		/// </summary>
		public override void Write(string message)
		{
			base.Write(formatLogInfo(message,string.Empty));
		}
		public override void Write(string message, string category)
		{
			base.Write(formatLogInfo(message,category));
		}
		public override void WriteLine(string message)
		{
			base.WriteLine(formatLogInfo(message,string.Empty));
		}
		public override void WriteLine(string message, string category)
		{
			base.WriteLine(formatLogInfo(message,category));
		}
		protected void initializeCustimizedWriter(string fileName)
		{
			// The length limit and file count are passed to FileStreamer, and CanSplitData is
			// switched on before the writer wraps the stream.
			FileStreamer stream = new FileStreamer(fileName, m_logFileLength, m_maxFileCount, FileMode.OpenOrCreate);
			stream.CanSplitData = true;
			this.Writer = new StreamWriter(stream);
		}
		/// <summary>
		/// add the time, level and class name in log information
		/// </summary>
		/// <param name="logInfo">information</param>
		/// <param name="level">information critical level, when it's empty, add the time and class name</param>
		/// <returns></returns>
		protected virtual string formatLogInfo(string logInfo,string level)
		{
			// Starts at frame 1 and skips frames whose type starts with "System" or ends with
			// "TraceListener". The frame kept is the code that called Trace, not this listener or
			// the framework's trace methods.
			StackTrace trace = new StackTrace();
			StackFrame frame;
			int index = 0;
			System.Reflection.MethodBase method;
			string className;
			do
			{
				index++;
				frame = trace.GetFrame(index);
				method = frame.GetMethod();
				className = method.ReflectedType.FullName;
			}while(className.StartsWith("System") || className.EndsWith("TraceListener"));

			// For Trace.WriteLine("x", "Error") called from NS.Foo.Bar, this gives the time, then
			// " | NS.Foo.Bar | Error: x". With no category, the "Error: " part is left out.
			string result = DateTime.Now + m_mark + className + "." + method.Name + m_mark + logInfo;

			string errorLv = DateTime.Now + m_mark + className + "." + method.Name + m_mark + level + ": " + logInfo;

			if(level != string.Empty)
			{
				return errorLv;
			}
			return result;
		}
	}
}
