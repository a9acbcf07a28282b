using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Core;

namespace GlitchPlayerR4;

internal static class DefenderGuard
{
    // Cores whose host has finished setting its mappings; until then nothing may load.
    private static readonly ConditionalWeakTable<CoreWebView2, object> Opened = new();

    public static void Attach(CoreWebView2 core)
    {
        core.NavigationStarting += (_, e) =>
        {
            if (!Opened.TryGetValue(core, out _) || !AppPolicy.IsAppDocument(e.Uri)) e.Cancel = true;
        };
    }

    public static void AllowAppDocumentNavigation(CoreWebView2 core) => Opened.GetValue(core, _ => new object());
}
