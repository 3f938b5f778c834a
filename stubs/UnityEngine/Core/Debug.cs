// Stand-in for the engine's Debug: log messages go to the console and, from the main thread, to Application.logMessageReceived.
using System;

namespace UnityEngine
{
/// <summary>
/// Kind of a log message.
/// </summary>

public enum LogType
{
	Error = 0,
	Assert = 1,
	Warning = 2,
	Log = 3,
	Exception = 4,
}

/// <summary>
/// Logging.
/// </summary>

static public class Debug
{
	/// <summary>
	/// Log a message to standard output.
	/// </summary>

	static public void Log (object message) { Write(LogType.Log, message, null); }

	/// <summary>
	/// Log a message about an object to standard output.
	/// </summary>

	static public void Log (object message, Object context) { Write(LogType.Log, message, null); }

	/// <summary>
	/// Log a warning to standard output.
	/// </summary>

	static public void LogWarning (object message) { Write(LogType.Warning, message, null); }

	/// <summary>
	/// Log a warning about an object to standard output.
	/// </summary>

	static public void LogWarning (object message, Object context) { Write(LogType.Warning, message, null); }

	/// <summary>
	/// Log an error to standard error.
	/// </summary>

	static public void LogError (object message) { Write(LogType.Error, message, null); }

	/// <summary>
	/// Log an error about an object to standard error.
	/// </summary>

	static public void LogError (object message, Object context) { Write(LogType.Error, message, null); }

	/// <summary>
	/// Pauses the editor; a player has no editor, so playing goes on.
	/// </summary>

	static public void Break () { }

	/// <summary>
	/// Draws a line in the editor's scene view; there is no scene view here, so nothing is drawn.
	/// </summary>

	static public void DrawLine (Vector3 start, Vector3 end, Color color, float duration) { }

	/// <summary>
	/// Log an exception thrown by a script, with its stack trace.
	/// </summary>

	static public void LogException (Exception ex)
	{
		while (ex is System.Reflection.TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
		Write(LogType.Exception, ex.GetType().Name + ": " + ex.Message, ex.StackTrace);
	}

	static void Write (LogType type, object message, string stack)
	{
		string text = (message != null) ? message.ToString() : "Null";
		if (type == LogType.Log) Console.Out.WriteLine(text);
		else if (type == LogType.Warning) Console.Out.WriteLine("Warning: " + text);
		else Console.Error.WriteLine(type + ": " + text + (stack != null ? "\n" + stack : ""));
		Application.Report(text, stack ?? new System.Diagnostics.StackTrace(2, true).ToString(), type);
	}
}
}
