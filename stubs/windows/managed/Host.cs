// Stand-in for Windows: shared loader of the host description, the folder named by the
// environment variable WINDOWS_HOST that says what this PC holds.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads one JSON file of the host description. A missing WINDOWS_HOST or a missing file means
/// nothing of that kind is described, and gives null.
/// </summary>
internal static class Host
{
    public static JToken Load(string fileName)
    {
        string folder = Environment.GetEnvironmentVariable("WINDOWS_HOST");
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }
        string path = Path.Combine(folder, fileName);
        if (!File.Exists(path))
        {
            return null;
        }
        // Dates stay the strings the description wrote (DMTF, ISO 8601), for each stand-in to read.
        using (JsonTextReader reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
        {
            return JToken.ReadFrom(reader);
        }
    }

    /// <summary>
    /// The member of a JSON object whose name matches case-insensitively, as Windows names do.
    /// </summary>
    public static JToken Get(JToken obj, string name)
    {
        return (obj as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase);
    }
}
