using System.Text.Json;

namespace GlitchPlayerR4;

internal static class Settings
{
    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.json");

    public static string Get(string name, string fallback)
        => Load().TryGetValue(name, out string? value) ? value : fallback;

    public static void Set(string name, string value)
    {
        Dictionary<string, string> values = Load();
        values[name] = value;
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
    }

    private static Dictionary<string, string> Load()
    {
        // A missing or unreadable file counts as empty, so every setting falls back to its default.
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }
}
