// Stand-in for the logging library that src/ imports; it is not that library. It has only the
// members the code calls and writes one line a message to standard error.
using System;

namespace ABB.Robotics.Paint.Logging
{
  public static class Log
  {
    public enum Severity { FATAL, CRITICAL, ERROR, COMMENT, Debug }

    public static void Msg(Severity severity, string text)
    {
      Console.Error.WriteLine(severity + ": " + text);
    }

    public static void Msg(Severity severity, string source, string format, params object[] args)
    {
      Msg(severity, source + ": " + string.Format(format, args));
    }

    public static void Exception(System.Exception ex)
    {
      Msg(Severity.ERROR, ex.ToString());
    }
  }

  /// <summary>
  /// A log line: the ones this client sends, and the ones a controller reports.
  /// </summary>
  public class LogMessage
  {
    public LogMessage(Log.Severity severity, string text)
    {
      Severity = severity;
      Text = text;
    }

    public Log.Severity Severity { get; private set; }
    public string Text { get; private set; }

    public static void Send(Log.Severity severity, string text)
    {
      Log.Msg(severity, text);
    }
  }
}
