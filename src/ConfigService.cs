using System.IO;
using System.Text.Json;

namespace VelnoNix;

public static class ConfigService
{
    /// <summary>
    /// Reads appsettings.json from the program's folder. A missing or malformed file throws.
    /// </summary>
    public static Configuration Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        return JsonSerializer.Deserialize<Configuration>(File.ReadAllText(path))
            ?? new Configuration();
    }
}
