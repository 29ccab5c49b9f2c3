/*
 * Walks an XML feed page entry by entry and turns the entries into resource change events for one
 * feed type. The constructor loads the text and strips the XML declaration. GetFirstEventTag finds
 * the first entry under the root and its content child, and GetNextEventTag advances along
 * siblings; the two share the entries cursor and must be called in that order. Each GetAll method
 * runs this walk, builds the matching event class per entry, and keeps only the events it needs.
 */
using System.Collections.Generic;
using System.Xml;

using log4net;

using Dorrevio.Net.Utility;


namespace Dorrevio.Service.AtomHopper.IdentityXmlDoc
{
  /// <summary>
  /// Xml deocument encapsulation.
  /// </summary>
  public class ContentNode
  {
    #region Fields

    private static readonly ILog log = LogManager.GetLogger(typeof(ContentNode));

    public XmlDocument xmlDoc;

    /// <summary>
    /// Cursor over the current entry element, set by GetFirstEventTag and moved forward by
    /// GetNextEventTag.
    /// </summary>
    private XmlNode entries;
    private string entry;
    private string content;
    private string ns;
    private string id;

    #endregion

    #region Properties

    /// <summary>
    /// Xml whole doc.
    /// </summary>
    public string XmlDocText { get; private set; }

    /// <summary>
    /// Keep track of last marker fetched from urlIDs
    /// </summary>
    public string LastMarkerFetched { get; private set; }

    /// <summary>
    /// Updates the progress report on each entry traversed
    /// </summary>
    public long TotalEntriesTraversed { get; set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref=" ContentNode "/> class.
    /// </summary>
    /// <param name="xmlDoc_">Xml whole doc</param>
    /// <param name="entry_">Entry node</param>
    /// <param name="content_">Content node</param>
    public ContentNode(string xmlDoc_, string entry_, string content_, string id_, string namespace_ = "")
    {
      this.xmlDoc = new XmlDocument();
      this.XmlDocText = xmlDoc_;
      this.entry = entry_;
      this.content = content_;
      this.ns = namespace_;
      this.id = id_;
      this.xmlDoc.LoadXml(this.XmlDocText);
      // Removing the declaration leaves the root element as the document's FirstChild, which
      // GetFirstEventTag relies on to find the entries.
      foreach (XmlNode docNode in xmlDoc)
      {
        if (docNode.NodeType == XmlNodeType.XmlDeclaration)
        {
          xmlDoc.RemoveChild(docNode);
        }
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Get the XmlNode of a content node.
    /// </summary>
    /// <returns>Xml content node</returns>
    public XmlNode GetFirstEventTag()
    {
      if (string.IsNullOrEmpty(this.ns))
      {
        // The string indexer returns the first child element with that name, or null, so only the
        // first entry is found here and later ones are reached through NextSibling. A non-empty ns
        // makes every lookup namespace-qualified.
        this.entries = this.xmlDoc.FirstChild[entry];
      }
      else
      {
        this.entries = this.xmlDoc.FirstChild[entry, ns];
      }

      XmlNode content = null;
      if (this.entries != null && string.IsNullOrEmpty(this.ns))
      {
        content = this.entries[this.content];
      }
      else if (this.entries != null)
      {
        content = this.entries[this.content, ns];
      }

      // The marker comes only from the first entry, because GetNextEventTag does not update it.
      SetLastMarker();

      return content;
    }

    /// <summary>
    /// Copies the text of the current entry's id child into LastMarkerFetched; if the entry or its
    /// id child is missing, the previous marker is kept.
    /// </summary>
    public void SetLastMarker()
    {
      XmlNode idNode = null;
      if (entries != null && string.IsNullOrEmpty(ns))
      {
        idNode = this.entries[this.id];
      }
      else if (this.entries != null)
      {
        idNode = this.entries[this.id, ns];
      }

      if(idNode != null)
      {
        this.LastMarkerFetched = idNode.InnerText;
      }
    }

    /// <summary>
    /// Get the XmlNode of a content node.
    /// </summary>
    /// <returns>Xml content node</returns>
    public XmlNode GetNextEventTag()
    {
      using (new ScopeLog())
      {
        // Requires GetFirstEventTag to have found an entry first. NextSibling takes any following
        // node, so the walk ends with null content at the first sibling that has no content child.
        this.entries = this.entries.NextSibling;
        XmlNode content = null;
        if (this.entries != null && string.IsNullOrEmpty(this.ns))
        {
          content = this.entries[this.content];
        }
        else if (this.entries != null)
        {
          content = this.entries[this.content, ns];
        }

        return content;
      }
    }

    // Get the entries from the doc
    public List<ResourceChangeEvent> GetAllCMSEvents()
    {
      using (new ScopeLog())
      {
        List<ResourceChangeEvent> events = new List<ResourceChangeEvent>();

        // Each entry is counted in TotalEntriesTraversed, which is not reset here and keeps adding
        // up across calls on the same instance.
        for (XmlNode node = GetFirstEventTag(); node != null; node = GetNextEventTag())
        {
          //Added for Tracing STart
          DorrevioLog.Trace(log, $"Traversing {++this.TotalEntriesTraversed} entry from CMS feed");
          //Added for Tracing end
          ResourceChangeEvent current_event = new CmsACE(node.OuterXml);
          // Only CLOUD accounts in a Closed, Terminated or Approval Denied state are returned, and
          // other CMS events are dropped without logging.
          if ("Closed" == current_event.LegacyAccountStatus
            || "Terminated" == current_event.LegacyAccountStatus
            || "Approval Denied" == current_event.LegacyAccountStatus) 
          {
            if (current_event.AccountType == "CLOUD")  
            {
              log.Debug($"Including event for account {current_event.CloudAccountId} ({current_event.AccountName}) " +
                  $"with status '{current_event.LegacyAccountStatus}'");
              events.Add(current_event);
            }
          }
        }

        return events;
      }
    }

    public List<ResourceChangeEvent> GetAllIdentityEvents()
    {
      using (new ScopeLog())
      {
        List<ResourceChangeEvent> events = new List<ResourceChangeEvent>();

        for (XmlNode node = GetFirstEventTag(); node != null; node = GetNextEventTag())
        {
          //Added for Tracing STart
          DorrevioLog.Trace(log, $"Traversing {++this.TotalEntriesTraversed} entry from identity feed");
          //Added for Tracing end
          if (node["event"] != null && node["event"].OuterXml != null)
          {
            ResourceChangeEvent current_event = new IdentityRCE(node["event"].OuterXml);
            if (
              "DELETE" == current_event.EventType
              || "SUSPEND" == current_event.EventType
              || "UNSUSPEND" == current_event.EventType
            )
            {
              DorrevioLog.Trace(log, "Including " + current_event.EventType + " event. Content: " + node["event"].OuterXml);
              events.Add(current_event);
            }
          }
        }

        return events;
      }
    }

    // Get the entries from the doc
    public List<ResourceChangeEvent> GetAllServersEvents()
    {
      using (new ScopeLog())
      {
        List<ResourceChangeEvent> events = new List<ResourceChangeEvent>();

        for (XmlNode node = GetFirstEventTag(); node != null; node = GetNextEventTag())
        {
          //Added for Tracing STart
          DorrevioLog.Trace(log, $"Traversing {++this.TotalEntriesTraversed} entry from server feed");
          //Added for Tracing end
          ResourceChangeEvent current_event = new ServersRCE(node["event"].OuterXml);
          // ServersRCE maps DESTROY to DELETE or MIGRATE depending on whether a nextGenId is
          // present, so both kinds of destroy event are kept.
          if ("DELETE" == current_event.EventType || "MIGRATE" == current_event.EventType)
          {
            events.Add(current_event);
          }
        }

        return events;
      }
    }

    // Get the entries from the doc
    public List<ResourceChangeEvent> GetAllNovaEvents()
    {
      using (new ScopeLog())
      {
        List<ResourceChangeEvent> events = new List<ResourceChangeEvent>();

        for (XmlNode node = GetFirstEventTag(); node != null; node = GetNextEventTag())
        {
          //Added for Tracing STart
          DorrevioLog.Trace(log, $"Traversing {++this.TotalEntriesTraversed} entry from nova feed");
          //Added for Tracing end
          if (!string.IsNullOrEmpty(node.InnerText))
          {
            ResourceChangeEvent current_event = new NovaRCE(node.InnerText);
            // NovaRCE renames compute.instance.delete.start to DELETE, so only that Nova event
            // type passes.
            if ("DELETE" == current_event.EventType)
            {
              DorrevioLog.Trace(log, "Including " + current_event.EventType + " event. Content: " + node.InnerText);
              events.Add(current_event);
            }
          }
        }

        return events;
      }
    }
    #endregion
  }
}
