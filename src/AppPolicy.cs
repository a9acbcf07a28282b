using System.Text.Json;

namespace GlitchPlayerR4;

internal static class AppPolicy
{
    private const string AppHost = "player-r4.local";
    private const string MediaHost = "media-r4.local";
    private const int MaxMessageLength = 1_048_576;

    private static readonly HashSet<string> WindowCommands = new(StringComparer.Ordinal)
    {
        "minimize", "maximize", "fullscreen", "close", "shield", "refresh",
        "resize-left", "resize-right", "resize-top", "resize-bottom",
        "resize-top-left", "resize-top-right", "resize-bottom-left", "resize-bottom-right",
    };

    public static bool IsAppDocument(string? uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) && parsed.Scheme == Uri.UriSchemeHttps &&
           parsed.IsDefaultPort && string.Equals(parsed.Host, AppHost, StringComparison.OrdinalIgnoreCase);

    public static bool IsAllowedFrameUri(string? uri) => IsAppDocument(uri) || uri == "about:blank";

    public static bool IsAllowedExternalUri(string? uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) &&
           (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps) &&
           parsed.Host.Length > 0 && parsed.UserInfo.Length == 0 &&
           !string.Equals(parsed.Host, AppHost, StringComparison.OrdinalIgnoreCase) &&
           !string.Equals(parsed.Host, MediaHost, StringComparison.OrdinalIgnoreCase);

    // Log lines and prompts show at most 200 characters of a URI.
    public static string Shorten(string? uri)
        => uri is null ? "" : uri.Length <= 200 ? uri : uri.Substring(0, 200) + "…";

    public static bool TrySplitMessage(string? message, out string type, out string payload)
    {
        type = payload = "";
        if (message is null || message.Length > MaxMessageLength) return false;
        int bar = message.IndexOf('|');
        type = bar < 0 ? message : message.Substring(0, bar);
        payload = bar < 0 ? "" : message.Substring(bar + 1);
        return type.Length > 0;
    }

    public static bool IsWindowCommand(string? payload) => payload is not null && WindowCommands.Contains(payload);

    public static bool IsLogEvent(string? payload)
        => payload is { Length: >= 1 and <= 64 } && payload.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_' or '.' or ':');

    public static bool IsRequestId(string? id)
        => id is { Length: >= 1 and <= 64 } && id.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');

    public static bool TryParseConvertRequest(string? json, out string? id, out string mode)
    {
        id = null;
        mode = "";
        try
        {
            using JsonDocument document = JsonDocument.Parse(json ?? "");
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            // The id is kept as soon as it is valid, so an error about the rest goes back to that request.
            if (!root.TryGetProperty("id", out JsonElement idValue) || idValue.ValueKind != JsonValueKind.String ||
                !IsRequestId(idValue.GetString())) return false;
            id = idValue.GetString();
            if (!root.TryGetProperty("mode", out JsonElement modeValue) || modeValue.ValueKind != JsonValueKind.String ||
                modeValue.GetString() is not ("video" or "audio")) return false;
            mode = modeValue.GetString()!;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool IsValidPresetExport(string? json)
    {
        if (json is null || json.Length > MaxMessageLength) return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("presets", out JsonElement presets) &&
                   presets.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool IsInsideFolder(string path, string folder)
    {
        // Compared on a separator boundary, so C:\App2 is not inside C:\App.
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
               full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static string? BuildDisplayRefreshMessage(uint currentHz, IEnumerable<uint> otherHz)
        => currentHz == 0 ? null : "display:refresh|" + JsonSerializer.Serialize(new
        {
            hz = currentHz,
            others = otherHz.Where(hz => hz != 0).ToArray(),
        });
}
