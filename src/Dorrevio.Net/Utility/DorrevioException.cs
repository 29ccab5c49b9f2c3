/*
 * Defines error codes and severities, plus a static log4net logger that writes one error line per
 * call with the message, optional details, code and severity, and passes the exception on for its
 * stack trace.
 */
using System;

using log4net;

namespace Dorrevio.Net.Utility
{
  public enum ERROR_CODE
  {
    NONE,
    GENERIC,
    DatabaseError,
    DB_REQUEST_FAILED
  }

  public enum ERROR_SEVERITY
  {
    LOW,
    CRITICAL
  }

  /// <summary>
  /// Logs an error with its code and severity.
  /// </summary>
  public static class DorrevioException
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioException));

    public static void LogException(string message, ERROR_CODE code, ERROR_SEVERITY severity, Exception exception)
    {
      LogException(message, null, code, severity, exception);
    }

    public static void LogException(string message, string details, ERROR_CODE code, ERROR_SEVERITY severity, Exception exception)
    {
      // Null details leave out the " | " part, e.g. "Fail | code: GENERIC, severity: LOW".
      log.Error($"{message}{(details == null ? "" : " | " + details)} | code: {code}, severity: {severity}", exception);
    }
  }
}
