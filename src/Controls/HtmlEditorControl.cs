using System.Text.Json;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Controls;

/// <summary>An editable HTML body: a contenteditable page in a WebView2, for compose and signatures.</summary>
public class HtmlEditorControl : UserControl
{
    private const string Page =
        "<!doctype html><html><head><meta charset='utf-8'><style>"
        + "body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;margin:10px;min-height:90vh;outline:none;word-wrap:break-word}"
        + "</style></head><body contenteditable='true'></body></html>";

    private readonly WebView2 _web = new();
    private Task? _init;
    private bool _ready;
    /// <summary>The HTML to show once the page is ready; until then it is also what GetHtmlAsync answers.</summary>
    private string _html = "";

    public HtmlEditorControl()
    {
        Content = _web;
        Loaded += (_, _) => _init ??= InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            await _web.EnsureCoreWebView2Async(await WebView2Env.GetEnvironmentAsync());
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _web.NavigationCompleted += async (_, _) =>
            {
                _ready = true;
                await ShowAsync(_html);
            };
            _web.NavigateToString(Page);
        }
        catch (Exception ex) { App.LogError("HtmlEditor.Init", ex); }
    }

    public void SetHtml(string html)
    {
        _html = html;
        if (_ready) _ = ShowAsync(html);
    }

    private Task<string> ShowAsync(string html) =>
        _web.ExecuteScriptAsync("document.body.innerHTML = " + JsonSerializer.Serialize(html));

    public async Task<string> GetHtmlAsync()
    {
        if (!_ready) return _html;
        var json = await _web.ExecuteScriptAsync("document.body.innerHTML");
        return JsonSerializer.Deserialize<string>(json) ?? "";
    }
}
