using CitizenFX.Core.Native;
using System.Collections.Generic;

namespace Config.Reader
{
    /// <summary>
    /// Reads "[Section]" and "key = value" lines from a file of a resource. Blank lines and lines
    /// starting with ';' or '#' are skipped, and quotes around values are kept.
    /// </summary>
    public class iniconfig
    {
        Dictionary<string, string> values = new Dictionary<string, string>();

        public iniconfig(string resourceName, string fileName)
        {
            string section = "";
            foreach (string rawLine in (API.LoadResourceFile(resourceName, fileName) ?? "").Split('\n'))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (equals > 0) values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string GetStringValue(string section, string key, string defaultValue)
        {
            return values.TryGetValue(section + "\n" + key, out string value) ? value : defaultValue;
        }

        public bool GetBoolValue(string section, string key, bool defaultValue)
        {
            return bool.TryParse(GetStringValue(section, key, null), out bool value) ? value : defaultValue;
        }
    }
}
