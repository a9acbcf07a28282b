using Microsoft.Web.WebView2.Core;

namespace GlitchPlayerR4;

internal static class CaptureGuard
{
    private const uint DisplayAffinityNone = 0;
    private const uint DisplayAffinityExcludeFromCapture = 0x11;

    public static bool Apply(Form form, bool shield)
        => NativeMethods.SetWindowDisplayAffinity(form.Handle,
            shield ? DisplayAffinityExcludeFromCapture : DisplayAffinityNone);

    // Pages may not capture the screen, this window included.
    public static void HardenBrowser(CoreWebView2 core)
        => _ = core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{try{const d=navigator.mediaDevices;if(d){const m=()=>Promise.reject(new DOMException('Screen capture is disabled.','NotAllowedError'));Object.defineProperty(d,'getDisplayMedia',{value:m});Object.defineProperty(Object.getPrototypeOf(d),'getDisplayMedia',{value:m})}}catch(e){}})();");
}
