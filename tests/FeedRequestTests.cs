/*
 * Runs the service against a local HttpListener that serves the feed files of tests/feeds by path
 * and records each request's URL and X-Auth-Token header. One test checks the token's form, the
 * identity query and that the saved nova marker is sent on the next run. One makes /cms answer 500
 * and checks that the other feeds still apply. One swaps in FailingManagers to see that a failing
 * update skips only its event and that markers are saved feed by feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

using Dorrevio.Net.Managers.Agent;
using AuthenticationManager = Dorrevio.Net.Managers.Authentication.AuthenticationManager;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// Feeds fetched from their URLs: a test server on 127.0.0.1 serves tests/feeds/&lt;type&gt;.xml at /&lt;type&gt;,
  /// with the given status at the failing path.
  /// </summary>
  public class FeedRequestTests
  {
    /// <summary>
    /// Filled by the server thread in Serve and read by the test once the run has returned.
    /// </summary>
    private readonly List<(string Url, string Token)> _requests = new List<(string Url, string Token)>();
    /// <summary>
    /// Set by Serve to the chosen port before the run starts, so the settings written inside the
    /// run point at the listener.
    /// </summary>
    private string _baseUrl;

    public FeedRequestTests()
    {
      Cbu.Reset();
    }

    [Fact]
    public void FeedsAreRequestedWithTheAdminTokenAndResumeFromTheSavedMarker()
    {
      string dir = Cbu.TempDir();
      // With no feed folder the service fetches each feed from the URLs in the settings.
      Serve(dir, null, () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE));

      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-d'"));
      // One request per feed type: identity, servers, nova and cms.
      Assert.Equal(4, _requests.Count);
      // 32 lowercase hex digits is the form Guid's "N" format gives the admin token.
      Assert.All(_requests, r => Assert.Matches("^[0-9a-f]{32}$", r.Token));
      Assert.Contains(_requests, r => r.Url.EndsWith("/identity?direction=forward&limit=1000&search=category:USER"));
      // The marker file in the app-data folder holds the id of the last nova entry read.
      Assert.Equal("urn:uuid:nova-1", File.ReadAllText(Path.Combine(dir, "Nova1-Marker.txt")));

      // A second run in the same folder, on a newly chosen port, reads that marker back.
      Serve(dir, null, () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE));
      Assert.EndsWith("/nova?direction=forward&limit=1000&marker=urn:uuid:nova-1", _requests.Last(r => r.Url.Contains("/nova")).Url);
    }

    [Fact]
    public void AFeedAnsweringAnHttpErrorIsLoggedAndTheOthersStillRun()
    {
      string dir = Cbu.TempDir();
      // Only /cms answers 500; its body is still written.
      string log = Cbu.Logged(() => Serve(dir, "/cms", () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE)));

      Assert.Contains("Feed processing error: ", log);
      Assert.Contains("(500 Internal Server Error)", log);
      // The nova feed was still applied after the cms feed failed.
      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-d'"));
    }

    [Fact]
    public void AFailedUpdateSkipsOnlyItsEventAndEachFeedsMarkerIsSavedAfterItsEvents()
    {
      string dir = Cbu.TempDir();
      // Updates for tok-123 and srv-d throw; all others are recorded.
      FailingManagers managers = new FailingManagers(dir, "tok-123", "srv-d");
      Serve(dir, null, () =>
      {
        YamlConfManager.LoadYamlConfiguration(Cbu.WriteSettings(dir, _baseUrl));
        // The same object stands in as both the agent manager and the user manager.
        new AtomHopper(managers, new AuthenticationManager(), managers, null, dir, RunMode.FORCE).RunService();
      });

      // each update, with the number of marker files saved when it ran: only those of the feeds before it
      Assert.Equal(new[] { "1001 0", "bob 1", "carol 1", "srv-a 2", "srv-b 2", "srv-f 3" }, managers.Applied);
      // tok-123 and srv-d are missing from Applied because Apply threw for them, yet all four
      // feeds saved their markers. 1001 ran with no marker saved, bob and carol after cms's, srv-a
      // and srv-b after two, and srv-f after three.
      Assert.Equal(4, Directory.GetFiles(dir, "*-Marker.txt").Length);
    }

    /// <summary>Updates that fail for the given ids and are recorded for the others.</summary>
    private class FailingManagers : IUserManager, IAgentManager
    {
      public readonly List<string> Applied = new List<string>();
      private readonly string _dir;
      private readonly string[] _failing;

      public FailingManagers(string dir, params string[] failing)
      {
        _dir = dir;
        _failing = failing;
      }

      private void Apply(string id)
      {
        // The throw comes before the record, so failed ids never appear in Applied.
        if (_failing.Contains(id)) throw new InvalidOperationException("update failed");
        // The number of marker files on disk shows how many feeds had finished when this update
        // ran.
        Applied.Add(id + " " + Directory.GetFiles(_dir, "*-Marker.txt").Length);
      }

      public void UpdateCloudAccountStatus(int cloudAccountId, bool enabled) => Apply(cloudAccountId.ToString());
      public void UpdateToken(string tokenId, string eventType) => Apply(tokenId);
      public void UpdateUser(string username, string eventType, string authToken) => Apply(username);
      public void UpdateServer(string serverId, string eventType, string nextGenId, string publicIp, string tenantId) => Apply(serverId);
    }

    private void Serve(string dir, string failingPath, System.Action run)
    {
      // Port 0 makes the system pick a free port; the probe is stopped so that HttpListener can
      // bind it.
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      _baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      using (HttpListener listener = new HttpListener())
      {
        // HttpListener prefixes must end with a slash.
        listener.Prefixes.Add(_baseUrl + "/");
        listener.Start();
        Thread server = new Thread(() =>
        {
          try
          {
            while (true)
            {
              // GetContext blocks; once the using block disposes the listener it throws
              // HttpListenerException, which ends the loop through the catch below.
              HttpListenerContext context = listener.GetContext();
              string path = context.Request.Url.AbsolutePath;
              _requests.Add((context.Request.Url.ToString(), context.Request.Headers["X-Auth-Token"]));
              // The status is set before the body is written, so a 500 still carries the feed's
              // XML.
              context.Response.StatusCode = path == failingPath ? 500 : 200;
              // AbsolutePath drops the query string, so /identity?direction=forward&... reads
              // identity.xml.
              byte[] body = Encoding.UTF8.GetBytes(File.ReadAllText(Path.Combine(Cbu.Feeds, path.TrimStart('/') + ".xml")));
              context.Response.OutputStream.Write(body, 0, body.Length);
              context.Response.Close();
            }
          }
          catch (HttpListenerException)
          {
            // stopped
          }
        }) { IsBackground = true };
        // The thread is a background thread, so it cannot keep the test process alive.
        server.Start();
        // The run happens on the test thread; when it returns, the listener is disposed and the
        // server thread stops.
        run();
      }
    }
  }
}
