/*
 * Shared helpers for the integration tests. They reset the cbu_test MySQL database to fixed rows,
 * run one SQL string and return its first value as text, write YAML settings that point the
 * service at that database and at feed URLs, and build and run AtomHopper as the program does.
 * Logged captures log messages by attaching a memory appender only while an action runs. Test
 * classes call Reset in their constructors, so each test starts from the same rows.
 */
using System;
using System.IO;
using System.Linq;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using MySqlConnector;
using Xunit;

using Dorrevio.Net.DataAccess;
using Dorrevio.Net.DataAccess.Security.Authorization;
using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authentication;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Utility;

// The tests share the test database, the settings and the machine-wide lock: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// The test database (cbu_test, made by src/conf/setup-db.sh) and runs of the service on it.
  /// </summary>
  static class Cbu
  {
    public const string Connection = "Server=localhost;Database=cbu_test;User ID=atomhopper;Password=atomhopper";
    public static readonly string Feeds = Path.Combine(AppContext.BaseDirectory, "feeds");

    public static void Reset()
    {
      // Both tables are emptied first, so every test sees exactly these seven users and five
      // agents, whatever earlier tests changed. The SHA2 values have no colon, so IsEnabledUser
      // splits them into one part and those users cannot sign in; only the agent row is in
      // salt:hash form. carol starts disabled so an UNSUSPEND can be seen, and tim holds the token
      // the identity feed revokes.
      Scalar(@"DELETE FROM users; DELETE FROM machine_agents;
        INSERT INTO users (username, password, cloud_account_id, identity_token, enabled) VALUES -- the agent's password: secret
          ('atomhopper-agent', 'e84c7686a680134ec188a9dcf5226920:614772b269d523269833607067f3f9fb28eab3a8d5c8a2eaf6d9c312f7f4b829', NULL, NULL, 1), ('alice', SHA2('x', 256), 1001, NULL, 1),
          ('zed', SHA2('x', 256), 1002, NULL, 1), ('tim', SHA2('x', 256), 2000, 'tok-123', 1),
          ('bob', SHA2('x', 256), 2001, NULL, 1), ('carol', SHA2('x', 256), 2002, NULL, 0), ('dave', SHA2('x', 256), 2003, NULL, 1);
        INSERT INTO machine_agents (server_id) VALUES ('srv-a'), ('srv-b'), ('srv-c'), ('srv-d'), ('srv-e')");
    }

    public static string Scalar(string sql)
    {
      // TreatTinyAsBoolean=false returns TINYINT columns such as enabled and deleted as numbers,
      // so the asserts compare against "0" and "1" rather than "False" and "True".
      using (MySqlConnection connection = new MySqlConnection(Connection + ";TreatTinyAsBoolean=false"))
      using (MySqlCommand command = new MySqlCommand(sql, connection))
      {
        connection.Open();
        // With no rows ExecuteScalar gives null, and so does this method; a SQL NULL comes back as
        // DBNull, whose ToString is empty.
        return command.ExecuteScalar()?.ToString();
      }
    }

    /// <summary>Every row of both tables, to see that nothing changed.</summary>
    public static string Snapshot()
    {
      // CONCAT yields NULL if any part is NULL, and GROUP_CONCAT drops such rows, so IFNULL keeps
      // rows with empty columns visible in the snapshot. Without it, a cleared token would make a
      // changed row vanish instead of showing up as different.
      return Scalar("SELECT CONCAT((SELECT GROUP_CONCAT(username, enabled, IFNULL(identity_token, '-')) FROM users), '/', "
        + "(SELECT GROUP_CONCAT(server_id, IFNULL(public_ip, '-'), IFNULL(tenant_id, '-'), deleted) FROM machine_agents))");
    }

    /// <summary>Settings for the test database, with each feed at feedBase/&lt;type&gt;; returns their path.</summary>
    public static string WriteSettings(string dir, string feedBase = "http://127.0.0.1:9", string password = "secret")
    {
      string path = Path.Combine(dir, "atomhopper.yaml");
      // Doubled quotes in this verbatim string become plain quotes in the YAML. Each feed gets
      // feedBase plus its type, and password fills MACHINE_AGENT_PASSWORD, so a test can pass
      // another value to make the sign-in fail.
      File.WriteAllText(path, $@"appSetting:
  ApplicationEnv: test
  SaveFeeds: false
  IdentityFeedQueryParam: ""&search=category:USER""
  MACHINE_AGENT_USERNAME: atomhopper-agent
  MACHINE_AGENT_PASSWORD: {password}
  CbuDbConnection: ""{Connection}""
atomHopperFeeds:
  identity: [{feedBase}/identity]
  servers: [{feedBase}/servers]
  nova: [{feedBase}/nova]
  cms: [{feedBase}/cms]
");
      return path;
    }

    public static string TempDir()
    {
      // The "N" format gives 32 hex digits, so each call gets a new folder and runs never see each
      // other's feed copies or markers.
      return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "atomhopper-test-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>RunService with -F over a folder holding only the named feed files of tests/feeds.</summary>
    public static void RunFiles(RunMode mode, params string[] feedFiles)
    {
      string dir = TempDir();
      foreach (string file in feedFiles)
      {
        // Only the named files are copied, so the run sees just those feeds.
        File.Copy(Path.Combine(Feeds, file), Path.Combine(dir, file));
      }
      // One folder serves as both the feed folder and the app-data folder, so any marker files
      // land beside the copied feeds.
      Run(WriteSettings(dir), dir, dir, mode);
    }

    /// <summary>Builds the service as Program.Main does and runs it.</summary>
    public static void Run(string settings, string feedDir, string appData, RunMode mode)
    {
      // The settings go into the static YamlConfManager, which AppSetting reads from, before the
      // service is built.
      YamlConfManager.LoadYamlConfiguration(settings);
      new AtomHopper(
        new AgentManager(new MachineAgentDataAccess(), new AuthorizationManager(new AuthorizationDataAccess())),
        new AuthenticationManager(),
        new UserManager(new UserDataAccess()),
        feedDir, appData, mode).RunService();
    }

    /// <summary>The messages logged while the action runs.</summary>
    public static string Logged(Action action)
    {
      // This is the repository of the service's assembly, so the memory appender receives what the
      // service's loggers write.
      Hierarchy repository = (Hierarchy)LogManager.GetRepository(typeof(AtomHopper).Assembly);
      MemoryAppender memory = new MemoryAppender();
      BasicConfigurator.Configure(repository, memory);
      try
      {
        action();
      }
      finally
      {
        // Removed in finally, so later actions do not keep feeding this appender even when the
        // action throws.
        repository.Root.RemoveAppender(memory);
      }
      // One message per line; the tests look for substrings with Assert.Contains.
      return string.Join("\n", memory.GetEvents().Select(e => e.RenderedMessage));
    }
  }
}
