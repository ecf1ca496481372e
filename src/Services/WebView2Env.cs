/*
 * Shares one WebView2 environment, whose user data folder lives under AppPaths.DataDir, across
 * callers: the first call starts creation, and later calls reuse that task.
 */
using Microsoft.Web.WebView2.Core;

namespace SelreLor.Desktop.Services;

public static class WebView2Env
{
    private static Task<CoreWebView2Environment>? _env;

    public static Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        return _env ??= CreateAsync();
    }

    private static Task<CoreWebView2Environment> CreateAsync()
    {
        var dir = Path.Combine(AppPaths.DataDir, "WebView2");
        Directory.CreateDirectory(dir);
        return CoreWebView2Environment.CreateAsync(null, dir, null);
    }
}
