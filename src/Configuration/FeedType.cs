namespace Dorrevio.Service.AtomHopper
{
  /// <summary>
  /// Represents the feed type.
  /// </summary>
  public enum AtomHopperFeedType
  {
    /// <summary>
    /// There is one value for each feed list read in ConfigurationManager.
    /// </summary>
    Identity,
    Servers,
    Nova,
    Cms
  }
}
