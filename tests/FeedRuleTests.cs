/*
 * Builds small feeds in memory and checks which entries ContentNode keeps as CMS or identity
 * events. It also checks that a ServersRCE built from an incomplete event logs a message.
 */
using System.Linq;
using Xunit;

using Dorrevio.Service.AtomHopper.IdentityXmlDoc;

namespace Dorrevio.Service.AtomHopper.Tests
{
  /// <summary>
  /// Which feed entries ContentNode and the event classes keep, beyond the feeds of the job tests.
  /// </summary>
  public class FeedRuleTests
  {
    /// <summary>
    /// One namespace is bound to both the ns0 and atom prefixes, so prefixed element names resolve
    /// to it.
    /// </summary>
    private const string Atom = "http://www.w3.org/2005/Atom";

    /// <summary>
    /// One id fills the entry id, the event id, the resourceId and the accountId, so a kept event
    /// can be traced back to its entry.
    /// </summary>
    private static string CmsEntry(string id, string accountType, string status)
    {
      return $"<ns0:entry><atom:id>{id}</atom:id><ns0:content><event xmlns=\"urn:example:event\" id=\"{id}\" type=\"UPDATE\" resourceId=\"{id}\">"
        + $"<ACE resourceType=\"ACCOUNT\" accountType=\"{accountType}\" accountId=\"{id}\" accountName=\"n\" legacyAccountStatus=\"{status}\"/></event></ns0:content></ns0:entry>";
    }

    [Fact]
    public void CmsKeepsOnlyCloudAccountsThatAreClosedTerminatedOrDenied()
    {
      string feed = $"<ns0:feed xmlns:ns0=\"{Atom}\" xmlns:atom=\"{Atom}\">" + CmsEntry("1", "CLOUD", "Closed") + CmsEntry("2", "CLOUD", "Terminated")
        + CmsEntry("3", "CLOUD", "Approval Denied") + CmsEntry("4", "CLOUD", "Suspended") + CmsEntry("5", "MANAGED", "Closed") + "</ns0:feed>";
      // Here the names carry prefixes and the namespace argument is empty; the identity test below
      // passes the namespace instead.
      ContentNode node = new ContentNode(feed, "ns0:entry", "ns0:content", "atom:id", "");

      // Entry 4 is dropped for its Suspended status and entry 5 for its MANAGED account type.
      Assert.Equal(new[] { "1", "2", "3" }, node.GetAllCMSEvents().Select(e => e.CloudAccountId));
      // Of the entries 1 to 5, the marker is "1".
      Assert.Equal("1", node.LastMarkerFetched);
    }

    [Fact]
    public void IdentityEntriesWithoutAnEventAreSkipped()
    {
      string feed = $"<feed xmlns=\"{Atom}\"><entry><id>a</id><content/></entry><entry><id>b</id><content>"
        + "<event id=\"b\" type=\"DELETE\" resourceId=\"tok\"><product resourceType=\"TOKEN\"/></event></content></entry></feed>";

      // Entry a has an empty content element, so only entry b's token event comes back.
      Assert.Equal(new[] { "tok" }, new ContentNode(feed, "entry", "content", "id", Atom).GetAllIdentityEvents().Select(e => e.ResourceId));
    }

    [Fact]
    public void AServersEventWithoutAnExpectedAttributeIsLogged()
    {
      // This event has no type attribute, unlike the events in the other tests here.
      string log = Cbu.Logged(() => new ServersRCE("<event id=\"s\" resourceId=\"srv\" resourceName=\"n\">"
        + "<product action=\"DESTROY\" resourceType=\"SERVER\" nextGenId=\"ng\" publicIp=\"192.0.2.1\"/></event>"));

      Assert.Contains("Servers RCE : An event occurred without an expected attribute or product.", log);
    }
  }
}
