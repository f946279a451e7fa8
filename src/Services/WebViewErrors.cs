namespace VelroRo.Markdone.App.Services;

/// <summary>
/// Errors that the reading view's web control raises on the UI thread, which must not end the program.
/// </summary>
public static class WebViewErrors
{
    private static readonly string WebViewAssembly = typeof(Avalonia.Controls.NativeWebView).Assembly.GetName().Name!;

    /// <summary>True when the exception, or one inside it, was raised by WebView2 or the web view control.</summary>
    public static bool IsWebViewError(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current.Source is { } source
                && (source.StartsWith("Microsoft.Web.WebView2", StringComparison.Ordinal) || source == WebViewAssembly))
                return true;
        }
        return false;
    }

    /// <summary>Moves focus into the web view only when it can take it; a web view error there is logged.</summary>
    public static void MoveFocus(bool canFocus, Action focus)
    {
        if (!canFocus) return;
        try { focus(); }
        catch (Exception ex) when (IsWebViewError(ex))
        {
            AppLog.For("reading").Warning(ex, "The reading view could not take focus");
        }
    }
}
