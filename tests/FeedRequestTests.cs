using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// Feeds fetched from their URLs: a test server on 127.0.0.1 serves tests/feeds/nova.xml at /nova,
  /// an empty feed elsewhere and the given status at the failing path.
  /// </summary>
  public class FeedRequestTests
  {
    private readonly List<(string Url, string Token)> _requests = new List<(string Url, string Token)>();
    private string _baseUrl;

    public FeedRequestTests()
    {
      Cbu.Reset();
    }

    [Fact]
    public void FeedsAreRequestedWithTheAdminTokenAndResumeFromTheSavedMarker()
    {
      string dir = Cbu.TempDir();
      Serve(dir, null, () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE));

      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-d'"));
      Assert.Equal(4, _requests.Count);
      Assert.All(_requests, r => Assert.Matches("^[0-9a-f]{32}$", r.Token));
      Assert.Contains(_requests, r => r.Url.EndsWith("/identity?direction=forward&limit=1000&search=category:USER"));
      Assert.Equal("urn:uuid:nova-1", File.ReadAllText(Path.Combine(dir, "Nova1-Marker.txt")));

      Serve(dir, null, () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE));
      Assert.EndsWith("/nova?direction=forward&limit=1000&marker=urn:uuid:nova-1", _requests.Last(r => r.Url.Contains("/nova")).Url);
    }

    [Fact]
    public void AFeedAnsweringAnHttpErrorIsLoggedAndTheOthersStillRun()
    {
      string dir = Cbu.TempDir();
      string log = Cbu.Logged(() => Serve(dir, "/cms", () => Cbu.Run(Cbu.WriteSettings(dir, _baseUrl), null, dir, RunMode.FORCE)));

      Assert.Contains("Feed processing error: ", log);
      Assert.Contains("(500 Internal Server Error)", log);
      Assert.Equal("1", Cbu.Scalar("SELECT deleted FROM machine_agents WHERE server_id = 'srv-d'"));
    }

    private void Serve(string dir, string failingPath, System.Action run)
    {
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      _baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      using (HttpListener listener = new HttpListener())
      {
        listener.Prefixes.Add(_baseUrl + "/");
        listener.Start();
        Thread server = new Thread(() =>
        {
          try
          {
            while (true)
            {
              HttpListenerContext context = listener.GetContext();
              string path = context.Request.Url.AbsolutePath;
              _requests.Add((context.Request.Url.ToString(), context.Request.Headers["X-Auth-Token"]));
              context.Response.StatusCode = path == failingPath ? 500 : 200;
              byte[] body = Encoding.UTF8.GetBytes(path == "/nova" ? File.ReadAllText(Path.Combine(Cbu.Feeds, "nova.xml"))
                : "<feed xmlns=\"http://www.w3.org/2005/Atom\"/>");
              context.Response.OutputStream.Write(body, 0, body.Length);
              context.Response.Close();
            }
          }
          catch (HttpListenerException)
          {
            // stopped
          }
        }) { IsBackground = true };
        server.Start();
        run();
      }
    }
  }
}
