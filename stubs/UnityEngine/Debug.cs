// Stand-in for the Unity engine: Debug logging (lines go to EngineHost.LogSink) and LogType.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public static class Debug
	{
		static string Text(object message) { return message == null ? "Null" : message.ToString(); }

		static void Write(LogType type, string text)
		{
			Action<LogType, string> sink = EngineHost.LogSink;
			if (sink != null) sink(type, text);
		}

		public static void Log(object message) { Write(LogType.Log, Text(message)); }
		/// <summary>
		/// The context object is ignored in this stub; Unity uses it to select that object in the
		/// Editor when the message is clicked.
		/// </summary>
		public static void Log(object message, Object context) { Write(LogType.Log, Text(message)); }
		public static void LogWarning(object message) { Write(LogType.Warning, Text(message)); }
		public static void LogWarning(object message, Object context) { Write(LogType.Warning, Text(message)); }
		public static void LogError(object message) { Write(LogType.Error, Text(message)); }
		public static void LogError(object message, Object context) { Write(LogType.Error, Text(message)); }
		public static void LogException(Exception exception) { Write(LogType.Exception, exception == null ? "Null" : exception.ToString()); }
		public static void LogException(Exception exception, Object context) { LogException(exception); }
	}

	public class UnityException : Exception
	{
		public UnityException() { }
		public UnityException(string message) : base(message) { }
		public UnityException(string message, Exception innerException) : base(message, innerException) { }
	}
}
