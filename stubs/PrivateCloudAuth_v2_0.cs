// Stand-in for the cloud identity service's client (a sign-in service, not rebuilt here).
// It signs no one in: it hands out a new random admin token, which the feed requests send as X-Auth-Token.
using System;

namespace Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2
{
  public static class PrivateCloudAuth_v2_0
  {
    public static string GetAdminAuthToken(bool forceNew)
    {
      return Guid.NewGuid().ToString("N");
    }
  }
}
