/*
 * Command-line entry point: parses options into a run mode, config path, feed directory and log
 * verbosity. It then sets up logging and a single-instance lock thread, loads the YAML
 * configuration and runs one AtomHopper pass with concrete managers and data access objects.
 * Invalid paths, conflicting modes or an unhandled exception end the process with exit code 1, and
 * the finally block signals the lock thread to release and waits for it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using CommandLine;
using log4net;

using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Service.AtomHopper;
using System.Threading;
using Dorrevio.Net.Utility;
using log4net.Core;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Users;

namespace Dorrevio.Service.AtomHopper
{
    /// <summary>
    /// Options read by the CommandLine parser; --dryrun, --force and --interactive are mutually
    /// exclusive, which ParseOptions checks.
    /// </summary>
    class Options
    {
        [Option('c', "conf", Required = false,
            HelpText = "Configuration file path (default ~/.config/cbu/atomhopper.yaml).")]
        public string ConfigName { get; set; }

        [Option('i', "interactive", Default = false, Required = false,
            HelpText = "Prompt before running. This is the default.")]
        public bool Interactive { get; set; }

        [Option('n', "dryrun", Default = false, Required = false,
            HelpText = "Show the events that would be queued, but do not queue them.")]
        public bool DryRun { get; set; }

        [Option('f', "force", Default = false, Required = false,
            HelpText = "Don't prompt for confirmation")]
        public bool Force { get; set; }

        [Option('v', "verbose", Default = false, Required = false,
            HelpText = "Verbose output  (print log messages >= INFO to stderr).")]
        public bool Verbose { get; set; }

        [Option('D', "debug", Default = false, Required = false,
            HelpText = "Debug output (print log messages >= DEBUG to stderr).")]
        public bool Debug { get; set; }

        /// <summary>
        /// A non-empty directory puts AtomHopper in test mode, reading one XML file per feed type
        /// from it instead of querying the feeds.
        /// </summary>
        [Option('F', "from-directory", Required = false,
            HelpText = "Get feeds from local directory instead of querying.")]
        public string DirPathForFeeds { get; set; }
    }


    class Program
    {
        static readonly ILog log = LogManager.GetLogger(typeof(Program));

        private static Options _mOptions;

        static string _mConfigName = null;
        static bool _mVerbose = false;
        static bool _mDebug = false;
        static RunMode _mMode = RunMode.INTERACTIVE;
        static string _mDirPathForFeeds = null;

        /// <summary>
        /// Runs only when parsing succeeds. An empty config name or directory is allowed and means
        /// the defaults; a given path that does not exist ends the process.
        /// </summary>
        private static void ParseOptions(Options _opts) {
            _mOptions = _opts;
            _mConfigName = _opts.ConfigName;
            if (!String.IsNullOrEmpty (_mConfigName) && ! File.Exists(_mConfigName)) {
                    log.Fatal ("Config file not found: " + _mConfigName);
                Environment.Exit (1);
            }

            _mDirPathForFeeds = _opts.DirPathForFeeds;
            if (!String.IsNullOrEmpty (_mDirPathForFeeds) && ! Directory.Exists(_mDirPathForFeeds)) {
                log.Fatal ("Feeds Directory not found: " + _mDirPathForFeeds);
                Environment.Exit (1);
            }

            _mVerbose = _opts.Verbose;
            _mDebug = _opts.Debug;

            // only one of these can be true
            if (new bool[] {_opts.DryRun, _opts.Force, _opts.Interactive}.Count(o=>o) > 1) {
                // Counts the flags that are true: --dryrun with --force gives 2 and exits, while
                // none set falls through to INTERACTIVE.
                Console.Error.WriteLine("Conflicting options. Specify only one of --dryrun, --force, or --interactive. --interactive is the default.");
                Environment.Exit (1);
            } else if (_opts.DryRun) {
                _mMode = RunMode.DRYRUN;
            } else if (_opts.Interactive) {
                _mMode = RunMode.INTERACTIVE;
            } else if (_opts.Force) {
                _mMode = RunMode.FORCE;
            } else {
                _mMode = RunMode.INTERACTIVE; // default
            }

            if (_mDebug) {
                Console.WriteLine($"Feed files directory: {_mDirPathForFeeds} Config Name: {_mConfigName} Verbose: {_mVerbose} Debug: {_mDebug} Mode: {_mMode}");
            }

        }

        private static void ParseError(IEnumerable<Error> _errs)
        {
            DorrevioUtil.ParseError(_errs);
        }

        private static void ParseArguments(string[] _args)
        {
            Parser.Default.ParseArguments<Options>(_args)
                .WithParsed(ParseOptions)
                .WithNotParsed(ParseError);
        }

        /// <summary>
        /// Thread holding the single-instance lock; static so the finally block in Main can join
        /// it.
        /// </summary>
        public static Thread singleton;
        static void Main(string[] _args)
        {
            try
            {
                // Have to do this first, to catch "--help"
                var progName  = "atomhopper";
                DorrevioLog.InitConsole(Level.Warn); // so that option errors are shown
                ParseArguments(_args);

                // After parsing, the full log configuration is loaded and the console level
                // follows the flags: --debug takes precedence over --verbose, and with neither set
                // the level stays at Warn.
                DorrevioLog.InitLog(DorrevioUtil.GetLogConfig(progName, false));
                DorrevioLog.InitConsole(_mDebug ? Level.Debug : _mVerbose ? Level.Info : Level.Warn);
                (singleton = DorrevioUtil.ApplicationLock(progName)).Start();

                // Note: This is async; will return before the daemon has actually
                // grabbed the mutex.
                string AppConfigPath = (_mConfigName ?? DorrevioUtil.GetAppConfig(progName, false));
                // Uses the --conf path when given, otherwise the default app config path for this
                // program.
                YamlConfManager.LoadYamlConfiguration(AppConfigPath);

                // Makes the YAML appSetting ApplicationEnv value available to log4net layouts as
                // the _Environment property.
                log4net.GlobalContext.Properties["_Environment"] =
                    YamlConfManager.GetScalarValue("appSetting", "ApplicationEnv");

                string appDataFolder = DorrevioUtil.GetAppDataFolder(false);

                // Managers are wired to their data access objects here, and the AtomHopper
                // instance serves a single RunService call.
                AtomHopper atomHopper = new AtomHopper(
                    new AgentManager(new MachineAgentDataAccess(), new AuthorizationManager(new AuthorizationDataAccess())),
                    new AuthenticationManager(),
                    new UserManager(new UserDataAccess()),
                    _mDirPathForFeeds, appDataFolder, _mMode);

                atomHopper.RunService();
            }
            catch (Exception ex)
            {
                log.Fatal("Unhandled exception: ", ex);
                Environment.Exit(1);
            }
            finally
            {
                // Join the daemon, if it exists.
                DorrevioUtil._mSingletonRelease=true;
                // Join waits for the lock thread to end after the release flag is set; it is
                // skipped when the lock thread was never created.
                if (singleton != null) {
                    singleton.Join();
                }
            }
        }
    }
}
