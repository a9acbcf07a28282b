using Microsoft.Web.WebView2.Core;

namespace GlitchPlayerR4;

internal static class CursorGuard
{
    // No page may capture or hide the system pointer through pointer lock.
    public static void HardenBrowser(CoreWebView2 core)
        => _ = core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{try{Object.defineProperty(Element.prototype,'requestPointerLock',{value:function(){return Promise.reject(new DOMException('Pointer lock is disabled.','NotAllowedError'))}})}catch(e){}})();");

    // In full screen the pointer hides after 3 s without movement and shows on the next move.
    public static async Task AttachAsync(CoreWebView2 core)
        => await core.AddScriptToExecuteOnDocumentCreatedAsync(
            "(()=>{let t=0;const h=document.createElement('style');h.textContent='*{cursor:none!important}';const m=()=>{h.remove();clearTimeout(t);if(document.fullscreenElement)t=setTimeout(()=>{if(document.fullscreenElement)document.documentElement.append(h)},3000)};addEventListener('mousemove',m,true);document.addEventListener('fullscreenchange',m)})();");
}
