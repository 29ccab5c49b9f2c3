/*
 * Loads service settings from the YAML configuration when constructed. It reads a SaveFeeds flag,
 * an identity feed query parameter, and four feed lists from the atomHopperFeeds section under
 * identity, servers, nova and cms. Any failure is logged and rethrown, so construction either
 * completes fully loaded or fails.
 */
using System;
using System.Collections.Generic;

using Dorrevio.Net.Utility;

namespace Dorrevio.Service.AtomHopper.Configuration
{
  /// <summary>
  /// This class reads the Configuration from the YAML configuration
  /// </summary>
  public class ConfigurationManager
  {
    public bool SaveFeeds { get; set; }
    public List<string> AtomHopperFeedsIdentity { get; set; }
    public List<string> AtomHopperFeedsServers { get; set; }
    public List<string> AtomHopperFeedsNova { get; set; }
    public List<string> AtomHopperFeedsCMS { get; set; }

    public string IdentityFeedQueryParam { get; set; }

    public ConfigurationManager()
    {
      // The lists must exist before LoadConfig runs, because it appends to them rather than
      // assigning them.
      this.AtomHopperFeedsIdentity = new List<string>();
      this.AtomHopperFeedsServers = new List<string>();
      this.AtomHopperFeedsNova = new List<string>();
      this.AtomHopperFeedsCMS = new List<string>();
      this.LoadConfig();
    }

    /// <summary>
    /// Load the Configuration of the YAML configuration 
    /// </summary>
    public void LoadConfig()
    {
      try
      {
        // Convert.ToBoolean turns a null value into false and throws FormatException for text
        // other than true or false; the catch below logs that and rethrows it.
        this.SaveFeeds = Convert.ToBoolean(YamlConfManager.GetScalarValue("appSetting", "SaveFeeds"));
        this.IdentityFeedQueryParam = YamlConfManager.GetScalarValue("appSetting", "IdentityFeedQueryParam");
        var atomHopperFeedsI = YamlConfManager.GetList("atomHopperFeeds", "identity");
        var atomHopperFeedsS = YamlConfManager.GetList("atomHopperFeeds", "servers");
        var atomHopperFeedsN = YamlConfManager.GetList("atomHopperFeeds", "nova");
        var atomHopperFeedsC = YamlConfManager.GetList("atomHopperFeeds", "cms");
        // Entries are appended, not replaced, so calling LoadConfig again on the same instance
        // adds each configured feed a second time.
        foreach (var feed in atomHopperFeedsI)
        {
          this.AtomHopperFeedsIdentity.Add(feed);
        }
        foreach (var feed in atomHopperFeedsS)
        {
          this.AtomHopperFeedsServers.Add(feed);
        }
        foreach (var feed in atomHopperFeedsN)
        {
          this.AtomHopperFeedsNova.Add(feed);
        }
        foreach (var feed in atomHopperFeedsC)
        {
          this.AtomHopperFeedsCMS.Add(feed);
        }
      }
      catch (Exception exception)
      {
        DorrevioException.LogException("AtomHopperNSAService configuration error", ERROR_CODE.NONE, ERROR_SEVERITY.LOW, exception);
        throw;
      }
    }
  }
}
