using System;
using System.Runtime.CompilerServices;

using log4net;

namespace Dorrevio.Net.Utility
{
  /// <summary>
  /// Logs entering and leaving the calling method at TRACE: <c>using (new ScopeLog()) { ... }</c>.
  /// </summary>
  public class ScopeLog : IDisposable
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(ScopeLog));
    private readonly string _method;

    public ScopeLog([CallerMemberName] string method = "", [CallerFilePath] string file = "")
    {
      _method = System.IO.Path.GetFileNameWithoutExtension(file) + "." + method;
      DorrevioLog.Trace(log, "Entering " + _method);
    }

    public void Dispose()
    {
      DorrevioLog.Trace(log, "Leaving " + _method);
    }
  }
}
