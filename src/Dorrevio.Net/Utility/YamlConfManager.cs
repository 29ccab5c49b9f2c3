/*
 * Holds the parsed settings YAML in one static root mapping and looks up a key under a top-level
 * section. LoadYamlConfiguration replaces the root; lookups made before it see an empty mapping
 * and return null or an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using YamlDotNet.RepresentationModel;

namespace Dorrevio.Net.Utility
{
  /// <summary>
  /// The YAML settings of a service: sections of scalar values and lists.
  /// </summary>
  public static class YamlConfManager
  {
    private static YamlMappingNode _root = new YamlMappingNode();

    public static void LoadYamlConfiguration(string path)
    {
      YamlStream yaml = new YamlStream();
      using (StreamReader reader = new StreamReader(path))
      {
        yaml.Load(reader);
      }
      // Only the first YAML document is used; an empty file leaves an empty root.
      _root = yaml.Documents.Count > 0 ? (YamlMappingNode)yaml.Documents[0].RootNode : new YamlMappingNode();
    }

    public static string GetScalarValue(string section, string key)
    {
      return (GetNode(section, key) as YamlScalarNode)?.Value;
    }

    public static List<string> GetList(string section, string key)
    {
      YamlSequenceNode list = GetNode(section, key) as YamlSequenceNode;
      // Items in the list that are not scalars are skipped.
      return list == null ? new List<string>() : list.Children.OfType<YamlScalarNode>().Select(n => n.Value).ToList();
    }

    private static YamlNode GetNode(string section, string key)
    {
      // A missing section, a section that is not a mapping, or a missing key all give null.
      if (_root.Children.TryGetValue(section, out YamlNode node) && node is YamlMappingNode mapping
        && mapping.Children.TryGetValue(key, out YamlNode value))
      {
        return value;
      }
      return null;
    }
  }
}
