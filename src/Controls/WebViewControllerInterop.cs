using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Web.WebView2.Core;

namespace VelroRo.Markdone.App.Controls;

/// <summary>
/// The WebView2 controller behind the web view, for its background colour. WebView2 offers no
/// public way from a COM pointer to the managed controller, so its constructor is called by
/// reflection with the COM object.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WebViewControllerInterop : IDisposable
{
    private readonly object _com;

    private WebViewControllerInterop(object com, CoreWebView2Controller controller)
    {
        _com = com;
        Controller = controller;
    }

    public CoreWebView2Controller Controller { get; }

    public static WebViewControllerInterop Create(IntPtr controller)
    {
        var com = Marshal.GetObjectForIUnknown(controller);
        var managed = (CoreWebView2Controller)Activator.CreateInstance(typeof(CoreWebView2Controller),
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, [com], null)!;
        return new WebViewControllerInterop(com, managed);
    }

    /// <summary>Releases this reference only: the web view owns the controller and closes it.</summary>
    public void Dispose() => Marshal.ReleaseComObject(_com);
}
