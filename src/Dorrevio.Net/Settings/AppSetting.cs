using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Settings
{
  /// <summary>
  /// Names of the settings that the services read.
  /// </summary>
  public enum WEBSITE_SETTING
  {
    MACHINE_AGENT_USERNAME,
    MACHINE_AGENT_PASSWORD
  }

  /// <summary>
  /// The values of the appSetting section of the YAML settings, null when absent.
  /// </summary>
  public static class AppSetting
  {
    public static readonly AppSettingValues Settings = new AppSettingValues();

    public class AppSettingValues
    {
      public string this[string name] => YamlConfManager.GetScalarValue("appSetting", name);
    }
  }
}
