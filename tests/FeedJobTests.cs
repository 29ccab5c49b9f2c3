/*
 * Runs the service in FORCE mode over one feed file of tests/feeds at a time and checks the
 * changed rows. The dry-run test feeds all four files, then checks that the snapshot is unchanged
 * and that each planned change was logged instead.
 */
using Xunit;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// Each feed's events applied to the CBU database, as with -F and --force.
  /// </summary>
  public class FeedJobTests
  {
    public FeedJobTests()
    {
      // xUnit makes a new instance for each test, so every test starts from the rows Reset writes.
      Cbu.Reset();
    }

    [Fact]
    public void ClosedCloudAccountsUsersAreDisabled()
    {
      Cbu.RunFiles(RunMode.FORCE, "cms.xml");
      Assert.Equal("0", Cbu.Scalar("SELECT enabled FROM users WHERE username = 'alice'"));
      Assert.Equal("1", Cbu.Scalar("SELECT enabled FROM users WHERE username = 'zed'")); // Active
    }

    [Fact]
    public void IdentityTokensAreClearedAndUsersSuspendedOrRestored()
    {
      Cbu.RunFiles(RunMode.FORCE, "identity.xml");
      // IFNULL turns the cleared NULL token into an empty string, which Scalar returns as is.
      Assert.Equal("", Cbu.Scalar("SELECT IFNULL(identity_token, '') FROM users WHERE username = 'tim'"));
      Assert.Equal("0", Cbu.Scalar("SELECT enabled FROM users WHERE username = 'bob'")); // SUSPEND
      Assert.Equal("1", Cbu.Scalar("SELECT enabled FROM users WHERE username = 'carol'")); // UNSUSPEND
    }

    [Fact]
    public void DestroyedServersAgentsAreDeletedOrMigrated()
    {
      Cbu.RunFiles(RunMode.FORCE, "servers.xml");
      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-a'")); // SLICE, no nextGenId
      // ng-b is not among the rows Reset writes, so this row exists only because the migration
      // applied the event's address, tenant and deleted flag under the next-gen id. CONCAT_WS
      // skips NULLs, so a missing field would shorten the string.
      Assert.Equal("192.0.2.7 tenant-9 0", Cbu.Scalar("SELECT CONCAT_WS(' ', public_ip, tenant_id, deleted) FROM machine_agents WHERE server_id = 'ng-b'"));
      Assert.Equal("0", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-c'")); // REBOOT
    }

    [Fact]
    public void NovaDeletedInstancesAgentsAreDeleted()
    {
      Cbu.RunFiles(RunMode.FORCE, "nova.xml");
      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-d'"));
      Assert.Equal("0", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-e'")); // create
    }

    [Fact]
    public void DryRunLogsEachEventAndChangesNothing()
    {
      string before = Cbu.Snapshot();
      // A dry run still reads all four feeds and logs a "(not)" line for each event it would
      // apply.
      string log = Cbu.Logged(() => Cbu.RunFiles(RunMode.DRYRUN, "cms.xml", "identity.xml", "servers.xml", "nova.xml"));
      // The snapshot covers every row of both tables, so any write at all would make this fail.
      Assert.Equal(before, Cbu.Snapshot());
      Assert.Contains("(not) Deactivating user for cloud account 1001 (Acme). Reason: Closed (dry run)", log);
      Assert.Contains("(not) Invalidating identity token for DELETE event id-1 (dry run)", log);
      Assert.Contains("(not) Migrating server srv-b (web2) for event (MIGRATE) (dry run)", log);
      Assert.Contains("(not) Deactivating server srv-d (db1) for event (DELETE) (dry run)", log);
    }
  }
}
