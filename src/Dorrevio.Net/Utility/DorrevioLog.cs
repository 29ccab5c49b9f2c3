using System.IO;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Dorrevio.Net.Utility
{
  /// <summary>
  /// Sets up log4net: from a config file, and to the console at a threshold.
  /// </summary>
  public static class DorrevioLog
  {
    private static ConsoleAppender console;

    private static Hierarchy Repository => (Hierarchy)LogManager.GetRepository(typeof(DorrevioLog).Assembly);

    public static void InitLog(string configPath)
    {
      if (File.Exists(configPath))
      {
        XmlConfigurator.Configure(Repository, new FileInfo(configPath));
      }
    }

    /// <summary>
    /// Logs to stderr from the given level up; a later call sets the level again.
    /// </summary>
    public static void InitConsole(Level threshold)
    {
      if (console == null || Repository.Root.GetAppender(console.Name) == null) // a config file replaces the root's appenders
      {
        console = new ConsoleAppender
        {
          Name = "Console",
          Target = ConsoleAppender.ConsoleError,
          Layout = new PatternLayout("%-5level %logger - %message%newline")
        };
        console.ActivateOptions();
        BasicConfigurator.Configure(Repository, console);
      }
      console.Threshold = threshold;
    }

    public static void Trace(ILog log, string message)
    {
      log.Logger.Log(typeof(DorrevioLog), Level.Trace, message, null);
    }
  }
}
