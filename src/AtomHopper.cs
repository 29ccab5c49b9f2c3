/*
 * Polls four groups of Atom feeds (CMS, Identity, Servers, Nova) and applies each relevant event
 * to the user and agent managers. RunService authenticates first, because the admin token it
 * stores is sent with every feed request and with user updates. It then asks for confirmation in
 * interactive mode and processes each feed group in turn. Each Process method calls PollFeeds,
 * which pages through every configured endpoint starting from a marker saved on disk. It then acts
 * on the events unless in dry-run mode, and finally writes the newest markers back so the next run
 * resumes after them. Test mode reads one local XML file per feed type instead of querying.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

using Dorrevio.Net.ExternalAPIs;
using Dorrevio.Net.ExternalAPIs.Gallerel.CloudAuth.V2;
using Dorrevio.Net.Managers.Agent;
using Dorrevio.Net.Managers.Authorization;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Managers.Users;
using Dorrevio.Net.Models.Security.Authentication;
using Dorrevio.Net.Utility;
using Dorrevio.Net.Settings;
using Newtonsoft.Json.Linq;
using Dorrevio.Service.AtomHopper.IdentityXmlDoc;
using Dorrevio.Service.AtomHopper.NovaXmlDoc;
using Dorrevio.Service.AtomHopper.Configuration;
using System.Security.Cryptography.X509Certificates;

namespace Dorrevio.Service.AtomHopper
{
    /// <summary>
    /// One instance serves one run: the marker dictionaries and markersFetched are filled during
    /// RunService and keep their contents for any later call on the same instance.
    /// </summary>
    public class AtomHopper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Dorrevio.Service.AtomHopper.AtomHopper));
        /// <summary>
        /// Separate logger named after the class plus ".Feedlog", so the raw feed dumps written by
        /// LogFeed can be routed apart from ordinary log output.
        /// </summary>
        private static readonly ILog feedlog = LogManager.GetLogger(typeof(Dorrevio.Service.AtomHopper.AtomHopper) + ".Feedlog");
        /// <summary>
        /// Static, like the two path fields below, so each constructor call replaces the value seen
        /// by every instance; INTERACTIVE until the constructor sets it.
        /// </summary>
        private static RunMode _mMode = RunMode.INTERACTIVE;
        private IAgentManager _agentManager;
        private IAuthenticationManager _authenticationManager;
        private IUserManager _userManager;
        private static string _mDirPathForFeeds;
        private static string _mAppDataPath;
        /// <summary>
        /// True exactly when a feed directory was passed to the constructor; it switches PollFeeds
        /// to reading local files, with one endpoint per feed type and no paging.
        /// </summary>
        private bool _mIsTestMode;
        /// <summary>
        /// Admin token obtained in Authenticate; empty until then, then sent as X-Auth-Token by
        /// RequestFeed and passed to UpdateUser for USER events.
        /// </summary>
        private string _feederAuthToken = "";
        readonly ConfigurationManager _config = new ConfigurationManager();

        /// <summary>
        /// Per feed group, maps each configured endpoint URL to the URL to request next; each is
        /// created lazily with every URL mapped to itself, and PollFeeds moves an entry to the
        /// next-page link as it pages.
        /// </summary>
        Dictionary<string, string> identityFeedMarkers = null;
        Dictionary<string, string> serverFeedMarkers = null;
        Dictionary<string, string> novaFeedMarkers = null;
        Dictionary<string, string> cmsFeedMarkers = null;
        /// <summary>
        /// Filled by PollFeeds with one entry per fetched page and cleared at the start of every
        /// PollFeeds call, so each Process method must save it through SaveLastAtomEntriesFetched
        /// before the next feed group is polled.
        /// </summary>
        List<(string Marker, int FeedPointNo)> markersFetched = new List<(string, int)>(); // saved once their events are processed

        /// <summary>
        /// Atom namespace used to find entries in the non-CMS feeds and the paging link in
        /// GetNextPage.
        /// </summary>
        string _ns = "http://www.w3.org/2005/Atom";


        /// <summary>
        /// A non-empty dirPathForFeeds turns on test mode; appDataPath is the folder where marker
        /// files are read and written.
        /// </summary>
        public AtomHopper(IAgentManager agentManager, IAuthenticationManager authenticationManager,
            IUserManager userManager, string dirPathForFeeds = "", string appDataPath = "", RunMode mode = RunMode.INTERACTIVE)
        {
            _agentManager = agentManager;
            _authenticationManager = authenticationManager;
            _userManager = userManager;
            _mMode = mode;
            _mDirPathForFeeds = dirPathForFeeds;
            if (!String.IsNullOrEmpty(_mDirPathForFeeds))
            {
                _mIsTestMode = true;
            }
            _mAppDataPath = appDataPath;
        }

        /// <summary>
        /// Authenticate must come first, since RequestFeed and UpdateUser rely on the admin token
        /// it stores. CMS feeds go first, and because ProcessCmsFeeds rethrows its errors, a
        /// failure there stops the run before the other three groups, which log their own errors
        /// and carry on.
        /// </summary>
        public void RunService()
        {
            Authenticate();

            CheckPrompt();

            if (_mIsTestMode) log.Info("Running in Test Mode, feeds will be fetched from local directory !!");

            ProcessCmsFeeds();
            ProcessFeedsIdentity();
            ProcessFeedsServers();
            ProcessFeedsNova();

            log.Info("Feed processing finished");
        }

        /// <summary>
        /// Acts only in INTERACTIVE mode: it asks the user to continue and ends the process with
        /// exit code 1 on refusal; DRYRUN and FORCE pass straight through.
        /// </summary>
        private void CheckPrompt()
        {
            if (_mMode == RunMode.INTERACTIVE)
            {
                string prompt = "All feeds will be fetched to update CBU DB. Continue ?";
                if (DorrevioUtil.confirm(prompt))
                {
                    log.Debug("Continuing per user confirmation");
                }
                else
                {
                    string m = "User didn't confirm; aborting";
                    log.Info(m);
                    Console.Error.WriteLine(m);
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Works in two steps. It logs in with the machine agent username and password from app
        /// settings, ending the process with exit code 1 if no authenticated ticket comes back. It
        /// then fetches the admin token for feed access. An exception in either step is logged as
        /// critical and rethrown.
        /// </summary>
        private void Authenticate()
        {
            log.Debug("Authenticating Atom Hopper user...");
            using (new ScopeLog())
            {
                try
                {
                    var authCredentials = new AppUserCredentials
                    {
                        Username = AppSetting.Settings[WEBSITE_SETTING.MACHINE_AGENT_USERNAME.ToString()],
                        Password = AppSetting.Settings[WEBSITE_SETTING.MACHINE_AGENT_PASSWORD.ToString()]
                    };

                    var loginTicket = _authenticationManager.Authenticate(authCredentials);
                    if (loginTicket != null && loginTicket.IsAuthenticated)
                    {
                        log.Debug("Successfully authenticated as user " + authCredentials.Username);
                    }
                    else
                    {
                        log.Error("Failed to authenticate as user " + authCredentials.Username);
                        Environment.Exit(1);
                    }
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("AtomHopperNSA | Authentication Error", ERROR_CODE.DatabaseError, ERROR_SEVERITY.CRITICAL, ex);
                    throw;
                }

                try
                {
                    // Stored for the whole run; nothing in this class requests a new token later.
                    _feederAuthToken = PrivateCloudAuth_v2_0.GetAdminAuthToken(false);
                    log.Debug("Admin auth token received");
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("AtomHopperNSA Service | Admin Authentication Error", ERROR_CODE.DatabaseError, ERROR_SEVERITY.CRITICAL, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deactivates the cloud account of each ACCOUNT event whose legacy status is Closed,
        /// Terminated or Approval Denied; every other event is logged as skipped. An error on one
        /// event is logged and the loop moves on; an error outside the loop is logged and rethrown,
        /// and then no markers are saved.
        /// </summary>
        private void ProcessCmsFeeds()
        {
            using (new ScopeLog())
            {
                try
                {
                    List<String> cmsFeedUrls = _config.AtomHopperFeedsCMS;

                    // Built only on first use, so a second call on the same instance starts from
                    // the next-page URLs left by the previous call rather than from the configured
                    // URLs.
                    if (cmsFeedMarkers == null)
                    {
                        cmsFeedMarkers = new Dictionary<string, string>();
                        foreach (var url in cmsFeedUrls)
                        {
                            cmsFeedMarkers.Add(url, url);
                        }
                    }

                    log.Info("Checking CMS feeds");
                    List<ResourceChangeEvent> cmsEvents = PollFeeds(AtomHopperFeedType.Cms, cmsFeedUrls, this.cmsFeedMarkers);
                    log.Info($"Received {cmsEvents.Count} relevant events from CMS");

                    var evtsProcessed = 0;

                    foreach (var evt in cmsEvents)
                    {
                        try
                        {
                            evtsProcessed++;
                            string evtCountRatio = $"({evtsProcessed}/{cmsEvents.Count})";

                            string description;
                            string account = evt.CloudAccountId;
                            string name = evt?.AccountName;
                            string status = evt?.LegacyAccountStatus;
                            bool didNothing = true;
                            
                            // The resource type is upper-cased before comparing, but the status
                            // comparisons are exact and case-sensitive, so "account" matches while
                            // "closed" does not. CloudAccountId must then be an integer: int.Parse
                            // throws on anything else, and the per-event catch logs it and
                            // continues.
                            if (evt.ResourceType.ToUpperInvariant() == "ACCOUNT"
                                && ("Closed" == evt.LegacyAccountStatus
                                    || "Terminated" == evt.LegacyAccountStatus
                                    || "Approval Denied" == evt.LegacyAccountStatus))
                            {
                                //Deactivate
                                int cloudaccount = int.Parse(evt.CloudAccountId);

                                description = $"Deactivating user for cloud account {cloudaccount} ({name}). Reason: {status}";
                                // In DRYRUN only the intended action is logged, marked "(not)";
                                // otherwise the account is set inactive through
                                // UpdateCloudAccountStatus(id, false).
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info(evtCountRatio + " (not) " + description + " (dry run)");
                                }
                                else
                                {
                                    log.Info(evtCountRatio + " " + description);
                                    _userManager.UpdateCloudAccountStatus(cloudaccount, false);
                                }
                                didNothing = false;
                            }
                            // Reached for every event; the skip warning is written only when the
                            // branch above did not act.
                            description = $"Unexpected status for account {account} ({status}), skipping";
                            if (_mMode == RunMode.DRYRUN && didNothing)
                            {
                                // in dry run mode, we are supposed to log (via above code), but not perform requested functions.
                                log.Warn(evtCountRatio + " (not) " + description + " (dry run)");
                            }
                            else if (didNothing)
                            {
                                log.Warn(evtCountRatio + " " + description);
                            }

                        }
                        catch (Exception ex)
                        {
                            DorrevioException.LogException("Process CMS Event error ", "CMS Event CloudAccountId: " + evt.CloudAccountId, ERROR_CODE.DatabaseError, ERROR_SEVERITY.CRITICAL, ex);
                        }
                    }
                    // Markers are saved only after all events were handled, so if the run stops
                    // before this point the next run fetches the same entries again.
                    SaveLastAtomEntriesFetched(AtomHopperFeedType.Cms);

                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("Process CMS feed error ", ERROR_CODE.DatabaseError, ERROR_SEVERITY.CRITICAL, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// TOKEN events invalidate the token with UpdateToken(resource id, event type); USER events
        /// go to UpdateUser with the resource name, event type and admin token. A failure on one
        /// event is logged and the next is processed; a failure in polling or saving is logged and
        /// not rethrown, so RunService continues with Servers.
        /// </summary>
        public void ProcessFeedsIdentity()
        {
            using (new ScopeLog())
            {
                try
                {
                    List<string> identityFeedUrls = _config.AtomHopperFeedsIdentity;
                    if (identityFeedMarkers == null)
                    {
                        identityFeedMarkers = new Dictionary<string, string>();
                        foreach (var url in identityFeedUrls)
                        {
                            identityFeedMarkers.Add(url, url);
                        }
                    }

                    log.Info("Checking Identity feeds");

                    // Only the Identity group passes an extra query parameter, appended unchanged
                    // after the limit and marker parameters.
                    List<ResourceChangeEvent> idevents = PollFeeds(AtomHopperFeedType.Identity,
                        identityFeedUrls, this.identityFeedMarkers, _config.IdentityFeedQueryParam);

                    log.Info($"Received {idevents.Count} relevant events from Identity");
                    var evtsprocessed = 0;

                    foreach (var evt in idevents)
                    {
                        evtsprocessed++;
                        string evtCountRatio = $"({evtsprocessed}/{idevents.Count})";
                        string description = "";

                        // Process Event
                        string eventId = evt?.EventId;
                        string resName = evt?.ResourceName;
                        string resId = evt?.ResourceId;
                        string evtType = evt.EventType;

                        bool didNothing = true;

                        try
                        {
                            switch (evt.ResourceType.ToUpperInvariant())
                            {
                                case "TOKEN":
                                        description = "Invalidating identity token for " + evtType + " event " + eventId;
                                    if (_mMode == RunMode.DRYRUN)
                                    {
                                        log.Info(evtCountRatio + " (not) " + description + " (dry run)");
                                    }
                                    else
                                    {
                                        log.Info(evtCountRatio + " " + description);
                                        _userManager.UpdateToken(resId, evtType);
                                    }
                                    didNothing = false;

                                    break;

                                case "USER":
                                    description = "Deactivating identity user/cloud account " + resName + ", resource id: " + resId;
                                    if (_mMode == RunMode.DRYRUN)
                                    {
                                        log.Info(evtCountRatio + " (not) " + description + " (dry run)");
                                    }
                                    else
                                    {
                                        log.Info(evtCountRatio + " " + description);
                                        _userManager.UpdateUser(resName, evtType, _feederAuthToken);
                                    }
                                    didNothing = false;
                                    break;

                                default:
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            DorrevioException.LogException("AtomHopperNSA | Error processing Identity event: " + evt.EventId, ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                        }

                        // Other resource types reach here with didNothing still true, as does an
                        // event whose update threw, and both are reported as skipped.
                        description = "Unexpected resource for cloud account, resource type: " + evt.ResourceType + ", skipping";
                        if (_mMode == RunMode.DRYRUN && didNothing)
                        {
                            // in dry run mode, we are supposed to log (via above code), but not perform requested functions.
                            log.Warn(evtCountRatio + " (not) " + description + " (dry run)");
                        }
                        else if (didNothing)
                        {
                            log.Warn(evtCountRatio + " " + description);
                        }
                    }
                    SaveLastAtomEntriesFetched(AtomHopperFeedType.Identity);

                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("AtomHopperNSA | Error processing Identity events", ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                }
            }
        }

        /// <summary>
        /// For SERVER events, calls UpdateServer with the resource id, event type, next-gen id,
        /// public IP and tenant id; other types are logged as skipped. Error handling follows
        /// ProcessFeedsIdentity.
        /// </summary>
        public void ProcessFeedsServers()
        {
            using (new ScopeLog())
            {
                try
                {
                    List<string> serverFeedUrls = _config.AtomHopperFeedsServers;
                    if (serverFeedMarkers == null)
                    {
                        serverFeedMarkers = new Dictionary<string, string>();
                        foreach (var url in _config.AtomHopperFeedsServers)
                        {
                            serverFeedMarkers.Add(url, url);
                        }
                    }

                    log.Info("Checking Servers feeds");
                    List<ResourceChangeEvent> serverevents = PollFeeds(AtomHopperFeedType.Servers,
                        serverFeedUrls, this.serverFeedMarkers);

                    log.Info($"Received {serverevents.Count} relevant events from Cloud Servers");
                    var evtsprocessed = 0;

                    foreach (var evt in serverevents)
                    {
                        evtsprocessed++;
                        string evtCountRatio = $"({evtsprocessed}/{serverevents.Count})";

                        // Process Event
                        string resName = evt?.ResourceName;
                        string resId = evt?.ResourceId;
                        string evtType = evt.EventType;
                        bool didNothing = true;
                        string description;
                        if (evt.ResourceType.ToUpperInvariant() == "SERVER")
                        {
                            try
                            {
                                description = $"Migrating server {resId} ({resName}) for event ({evtType})";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info(evtCountRatio + " (not) " + description + " (dry run)");
                                }
                                else
                                {
                                    log.Info(evtCountRatio + " " + description);
                                    _agentManager.UpdateServer
                                    (evt.ResourceId,
                                        evt.EventType,
                                        evt.ResourceNextGenId,
                                        evt.ResourcePublicIp,
                                        evt.ResourceTenantId);
                                }
                                didNothing = false;
                            }
                            catch (Exception ex)
                            {
                                DorrevioException.LogException("AtomHopperNSA | Error processing Server event: " + evt.EventId, ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                            }
                        }
                        description = "Unexpected resource " + evt.ResourceType + " for cloud account, skipping";
                        if (_mMode == RunMode.DRYRUN && didNothing)
                        {
                            // in dry run mode, we are supposed to log (via above code), but not perform requested functions.
                            log.Warn(evtCountRatio + " (not) " + description + " (dry run)");
                        }
                        else if (didNothing)
                        {
                            log.Warn(evtCountRatio + " " + description);
                        }
                    }
                    SaveLastAtomEntriesFetched(AtomHopperFeedType.Servers);

                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("AtomHopperNSA | Error processing Servers events", ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                }
            }
        }


        /// <summary>
        /// Same flow as ProcessFeedsServers, except that UpdateServer receives empty strings for
        /// next-gen id, public IP and tenant id, and events of other resource types are passed over
        /// without a log entry.
        /// </summary>
        public void ProcessFeedsNova()
        {
            using (new ScopeLog())
            {
                try
                {
                    List<string> novaFeedUrls = _config.AtomHopperFeedsNova;
                    if (novaFeedMarkers == null)
                    {
                        novaFeedMarkers = new Dictionary<string, string>();
                        foreach (var url in novaFeedUrls)
                        {
                            novaFeedMarkers.Add(url, url);
                        }
                    }
                    log.Info("Checking Nova feeds");
                    List<ResourceChangeEvent> novaevents = PollFeeds(AtomHopperFeedType.Nova,
                        novaFeedUrls, this.novaFeedMarkers);

                    log.Info($"Received {novaevents.Count} relevant events from Nova");
                    var evtsprocessed = 0;

                    foreach (var evt in novaevents)
                    {
                        evtsprocessed++;
                        string evtCountRatio = $"({evtsprocessed}/{novaevents.Count})";

                        // Process Event
                        string resName = evt?.ResourceName;
                        string resId = evt?.ResourceId;
                        string evtType = evt.EventType;

                        string description;
                        if (evt.ResourceType.ToUpperInvariant() == "SERVER")
                        {
                            try
                            {
                                description = $"Deactivating server {resId} ({resName}) for event ({evtType})";
                                if (_mMode == RunMode.DRYRUN)
                                {
                                    log.Info(evtCountRatio + " (not) " + description + " (dry run)");
                                }
                                else
                                {
                                    log.Info(evtCountRatio + " " + description);
                                    _agentManager.UpdateServer
                                    (evt.ResourceId,
                                        evt.EventType,
                                        "",
                                        "",
                                        "");
                                }
                            }
                            catch (Exception ex)
                            {
                                DorrevioException.LogException("AtomHopperNSA | Error processing Nova event: " + evt.EventId, ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                            }
                        }
                    }
                    SaveLastAtomEntriesFetched(AtomHopperFeedType.Nova);
                }
                catch (Exception ex)
                {
                    DorrevioException.LogException("AtomHopperNSA | Error processing Nova events", ERROR_CODE.DB_REQUEST_FAILED, ERROR_SEVERITY.CRITICAL, ex);
                }
            }
        }

        /// <summary>
        /// Returns the events from all endpoints of one feed group, in endpoint and page order. For
        /// endpoint number n (1-based, matching the marker file suffix), the request is the current
        /// URL plus "?direction=forward&amp;limit=1000", then "&amp;marker=" with the saved marker
        /// if one exists, then searchQueryParam. Pages are followed until a page has fewer than
        /// 1000 entries, the running total passes 10000, or no next link exists.
        /// </summary>
        private List<ResourceChangeEvent> PollFeeds(AtomHopperFeedType feedType, List<string> feedEndpoints,
            Dictionary<string, string> markers, string searchQueryParam = null)
        {
            using (new ScopeLog())
            {
                List<ResourceChangeEvent> events = new List<ResourceChangeEvent>();
                markersFetched.Clear();

                if (_mIsTestMode)
                {
                    feedEndpoints = feedEndpoints.Take(1).ToList();
                }

                int feedPointNo = 0;
                foreach (string feedEndpoint in feedEndpoints)
                {
                    // Starts from the configured URL on first use, or from the last next-page URL
                    // if this instance has polled this endpoint before.
                    string uri = markers[feedEndpoint];
                    feedPointNo++;
                    int pageSize = 1000;
                    string pageSizeParam = $"?direction=forward&limit={pageSize}";
                    // The saved marker is looked up by position in the endpoint list, so changing
                    // the order of configured URLs would pair saved markers with different
                    // endpoints.
                    string eventId = ReadLastAtomEntrySaved(feedType.ToString(), feedPointNo);
                    if (!string.IsNullOrEmpty(eventId))
                    {
                        pageSizeParam = pageSizeParam + $"&marker="+ eventId;
                    }
                    // Appended as given; a null parameter adds nothing to the string.
                    pageSizeParam += searchQueryParam;

                    uri = uri + pageSizeParam;
                    long totalEntriesTraversed = 0;

                    while (true)
                    {
                        try
                        {
                            string xmlDoc = string.Empty;
                            if (_mIsTestMode)
                            {
                                // Test mode reads the feed type in lower case plus ".xml", e.g.
                                // "identity.xml", from the feed directory; if that file is
                                // missing, the events collected so far are returned.
                                string filePath = Path.Combine(_mDirPathForFeeds, feedType.ToString().ToLower() + ".xml");
                                if (!File.Exists(filePath))
                                {
                                    log.Info($"{feedType} feed file not found: {filePath}");
                                    return events;
                                }
                                log.Debug($"Polling {feedType} feed from file {filePath}");
                                xmlDoc = File.ReadAllText(filePath);
                            }
                            else
                            {
                                log.Debug($"Polling {feedType} feed from URL {feedPointNo} : {uri}");
                                xmlDoc = RequestFeed(uri);
                            }
                            DorrevioLog.Trace(log, "Response from feed: " + xmlDoc);
                            ContentNode contentNode;
                            // CMS documents are matched by prefixed element names with no
                            // namespace; the other feeds use plain names in the Atom namespace.
                            if (feedType.ToString() == "Cms")
                            {
                                contentNode = new ContentNode(xmlDoc, "ns0:entry", "ns0:content", "atom:id", "");
                            }
                            else
                            {
                                contentNode = new ContentNode(xmlDoc, "entry", "content", "id", _ns);
                            }

                            switch (feedType)
                            {
                                case (AtomHopperFeedType.Identity):
                                    events.AddRange(contentNode.GetAllIdentityEvents());
                                    break;

                                case (AtomHopperFeedType.Servers):
                                    events.AddRange(contentNode.GetAllServersEvents());
                                    break;

                                case (AtomHopperFeedType.Nova):
                                    events.AddRange(contentNode.GetAllNovaEvents());
                                    break;

                                case (AtomHopperFeedType.Cms):
                                    events.AddRange(contentNode.GetAllCMSEvents());
                                    break;

                                default:
                                    break;
                            }

                            // Breaking here also means no marker is recorded in test mode, so
                            // marker files are left as they were.
                            if (_mIsTestMode) // no paging/marker support in Test mode
                            {
                                break;
                            }
                            // The last marker of each page is recorded. Since
                            // SaveLastAtomEntriesFetched writes them in order and overwrites the
                            // file, the marker of the last page that has one wins for each
                            // endpoint.
                            markersFetched.Add((contentNode.LastMarkerFetched, feedPointNo));
                            LogFeed(contentNode, feedType);
                            totalEntriesTraversed += contentNode.TotalEntriesTraversed;
                            log.Debug($"Traversed {contentNode.TotalEntriesTraversed} feeds totaling {totalEntriesTraversed} atom entries for {feedType.ToString()} feeds");
                            string nextMarker = GetNextPage(contentNode.XmlDocText);
                            // With full pages of 1000, the total is 10000 after page ten, which is
                            // not above 10000, so page eleven is fetched and paging stops at 11000
                            // entries. A short page, such as one of 250 entries, stops paging at
                            // once.
                            if (contentNode.TotalEntriesTraversed < pageSize || totalEntriesTraversed > 10000 || string.IsNullOrEmpty(nextMarker))
                            { 
                                break;
                            }
                            // Kept per endpoint so a later poll on this instance continues from
                            // here; the next iteration requests this link as is, without the limit
                            // and marker parameters added above.
                            markers[feedEndpoint] = nextMarker;
                            uri = nextMarker; // start at front of next page
                        }
                        catch (Exception ex) when (ex.Unwrapped() is WebException)
                        {
                            // Web errors, including ones wrapped in another exception, are logged
                            // with a summary of the response. Both catches end only this endpoint,
                            // keeping the events and markers of pages already read.
                            string webExceptionDescription = (ex.Unwrapped() as WebException).Summary();
                            log.Error($"Feed processing error: {ex.Message} ({webExceptionDescription})");
                            break;
                        }
                        catch (Exception ex)
                        {
                            log.Debug(ex.Message, ex);
                            log.Error("Exception during feed processing: " + ex.Message);
                            break;
                        }
                    }
                    log.Debug($"Fetched {events.Count} events out of {totalEntriesTraversed} traversed entries for feed type : {feedType.ToString()}, feed point {feedEndpoint}");
                }
                return events;
            }
        }

        /// <summary>
        /// Sends a GET to the given URL with the admin token in the X-Auth-Token header and returns
        /// the response body as text; the URL must be absolute, or the Uri constructor throws.
        /// </summary>
        private string RequestFeed(string feedEndpoint)
        {
            using (new ScopeLog())
            {
                Uri feedUri = new Uri(feedEndpoint);
                ServiceRequest request = new ServiceRequest
                    (feedUri, HttpVerbs.GET, new NameValueCollection
                        {
                            { "X-Auth-Token", _feederAuthToken }
                        });
                request.CreateRequest(null);
                string feedDocument = request.GetResponseBody(true);
                return feedDocument;
            }
        }

        /// <summary>
        /// Returns the href of the feed's link with rel "previous", which PollFeeds follows as the
        /// next page when reading forward, or an empty string when there is none. Text that is not
        /// well-formed XML makes LoadXml throw, and the caller's catch then ends paging.
        /// </summary>
        private string GetNextPage(string feedDoc)
        {
            using (new ScopeLog())
            {
                XmlDocument doc = new XmlDocument();
                XmlNamespaceManager nsManager = new XmlNamespaceManager(doc.NameTable);
                nsManager.AddNamespace("ns", _ns);

                doc.LoadXml(feedDoc);
                string nextPageMarker = "";
                XmlNode node = doc.SelectSingleNode("//ns:link[@rel='previous']", nsManager);
                if (node != null)
                {
                    nextPageMarker = node.Attributes["href"].Value;
                }
                return nextPageMarker;
            }
        }
        /// <summary>
        /// Does nothing unless SaveFeeds is set. Otherwise writes the indented feed to the feed
        /// logger at trace level after masking resource ids: the regex replaces everything after
        /// "resourceId=" up to the next space, in any letter case, so resourceId="abc" type becomes
        /// resourceId=REDACTED type.
        /// </summary>
        private void LogFeed(ContentNode feed, AtomHopperFeedType ftype)
        {
            if (!_config.SaveFeeds) return;

            log.Info($"Logging {ftype} feed as Trace to logger: {feedlog.Logger.Name}");
            XmlWriterSettings xmlw = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true };

            var pretty = Regex.Replace(feed.xmlDoc.Pretty(xmlw), "(resourceId *=)[^ ]*", "${1}REDACTED", RegexOptions.IgnoreCase);
            DorrevioLog.Trace(feedlog, pretty);
        }
        /// <summary>
        /// Writes each recorded marker to its feed point's marker file; an empty list, as after
        /// test mode, writes nothing.
        /// </summary>
        private void SaveLastAtomEntriesFetched(AtomHopperFeedType feedType)
        {
            foreach (var fetched in markersFetched)
            {
                SaveLastAtomEntryInFeed(fetched.Marker, feedType.ToString(), fetched.FeedPointNo);
            }
        }

        /// <summary>
        /// A null or empty marker is ignored, leaving any earlier file in place; otherwise the file
        /// is created or its whole content is replaced with the marker text.
        /// </summary>
        private void SaveLastAtomEntryInFeed(string lastMarker, string feedType, int feedPointNo)
        {
            using (new ScopeLog())
            {
                if (string.IsNullOrEmpty(lastMarker))
                {
                    return;
                }
                string filePath = GetMarkerFile(feedType, feedPointNo);
                using (StreamWriter textWriter = new StreamWriter(filePath, false))
                {
                    textWriter.Write(lastMarker);
                }
                log.Debug("Saved last marker for " + feedType + " feed: " + lastMarker);
            }
        }

        /// <summary>
        /// Builds the file name from feed type and 1-based feed point number, e.g. Identity and 2
        /// give "Identity2-Marker.txt", or "Identitydry2-Marker.txt" in DRYRUN. Dry runs therefore
        /// keep their own position and never move the real one.
        /// </summary>
        private string GetMarkerFile(string feedType, int feedPointNumber)
        {
            string filePath;
            string fileName;
            if (_mMode == RunMode.DRYRUN)
            {
                fileName = feedType + "dry" + feedPointNumber.ToString() + "-Marker.txt";
                filePath = Path.Combine(_mAppDataPath, fileName);
            }
            else
            {
                fileName = feedType + feedPointNumber.ToString() + "-Marker.txt";
                filePath = Path.Combine(_mAppDataPath, fileName);
            }

            return filePath;
        }
        /// <summary>
        /// Returns the whole file content as the marker, or null when the file does not exist, in
        /// which case PollFeeds requests the feed without a marker.
        /// </summary>
        private string ReadLastAtomEntrySaved(string feedType, int feedPointNumber)
        {
            using (new ScopeLog())
            {
                string filePath = GetMarkerFile(feedType, feedPointNumber);
                
                // Open the file to read from.
                String marker = null;
                if (File.Exists(filePath))
                {
                    marker = File.ReadAllText(filePath);
                }
                log.Debug("Fetched last marker for " + feedType + " feed: " + (marker ?? "(none)"));
                return marker;
            }
        }

    }
}
