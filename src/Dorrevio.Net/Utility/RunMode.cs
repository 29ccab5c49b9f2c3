namespace Dorrevio.Net.Utility
{
  /// <summary>
  /// How a command-line service runs: asking first, only logging, or without asking.
  /// </summary>
  public enum RunMode
  {
    /// <summary>
    /// INTERACTIVE is also what Program picks when no mode option is given.
    /// </summary>
    INTERACTIVE,
    DRYRUN,
    FORCE
  }
}
