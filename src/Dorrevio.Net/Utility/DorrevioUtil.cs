using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using CommandLine;
using log4net;

namespace Dorrevio.Net.Utility
{
  /// <summary>
  /// Helpers shared by the command-line services: options, paths, single instance and prompts.
  /// </summary>
  public static class DorrevioUtil
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(DorrevioUtil));

    /// <summary>
    /// Set to true to let the thread of <see cref="ApplicationLock"/> release the lock and end.
    /// </summary>
    public static volatile bool _mSingletonRelease = false;

    /// <summary>
    /// The parser has already printed the help or the error: exit 0 after --help/--version, 1 otherwise.
    /// </summary>
    public static void ParseError(IEnumerable<Error> errors)
    {
      Environment.Exit(errors.IsHelp() || errors.IsVersion() ? 0 : 1);
    }

    public static string GetAppConfig(string name, bool systemWide)
    {
      return Path.Combine(GetConfigFolder(systemWide), name + ".yaml");
    }

    public static string GetLogConfig(string name, bool systemWide)
    {
      return Path.Combine(GetConfigFolder(systemWide), name + ".log4net.xml");
    }

    /// <summary>
    /// The folder for the files a service keeps between runs, created when missing.
    /// </summary>
    public static string GetAppDataFolder(bool systemWide)
    {
      string folder = systemWide ? "/var/lib/cbu"
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cbu");
      Directory.CreateDirectory(folder);
      return folder;
    }

    private static string GetConfigFolder(bool systemWide)
    {
      return systemWide ? "/etc/cbu" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "cbu");
    }

    /// <summary>
    /// A thread that takes the machine-wide lock named after the program and holds it until
    /// <see cref="_mSingletonRelease"/> is set; when another instance holds it, the process ends.
    /// </summary>
    public static Thread ApplicationLock(string name)
    {
      return new Thread(() =>
      {
        using (Mutex mutex = new Mutex(false, "Global\\" + name))
        {
          bool owned;
          try
          {
            owned = mutex.WaitOne(0);
          }
          catch (AbandonedMutexException)
          {
            owned = true; // the instance that held it has ended
          }
          if (!owned)
          {
            log.Fatal($"Another instance of {name} is already running; exiting");
            Environment.Exit(1);
          }
          while (!_mSingletonRelease)
          {
            Thread.Sleep(100);
          }
          mutex.ReleaseMutex();
        }
      }) { IsBackground = true };
    }

    public static bool confirm(string prompt)
    {
      Console.Write(prompt + " [y/N] ");
      string answer = Console.ReadLine()?.Trim().ToLowerInvariant();
      return answer == "y" || answer == "yes";
    }
  }
}
