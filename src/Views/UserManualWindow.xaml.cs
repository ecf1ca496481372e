/*
 * Shows the user manual, served from the API base URL, in a WebView2 once the window has loaded.
 * If there is no base URL or any step fails, it shows a message in ErrorText instead and logs the
 * failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Views;

public partial class UserManualWindow : Window
{
    public UserManualWindow()
    {
        InitializeComponent();
        // InitAsync catches every exception itself, so this async handler does not let errors
        // escape.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var baseUrl = App.Services.GetRequiredService<ApiClient>().BaseUrl;
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                ShowError("Sign in first, then reopen the manual.");
                return;
            }

            // The shared environment must be attached before CoreWebView2 and its settings can be
            // used.
            var env = await WebView2Env.GetEnvironmentAsync();
            await Web.EnsureCoreWebView2Async(env);

            Web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            Web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            Web.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Marking the request handled stops WebView2 opening its own window; TryOpen hands an
                // http or https link to the default browser and drops any other target.
                args.Handled = true;
                MainWindow.TryOpen(args.Uri);
            };

            // The path is appended directly, so a base URL ending in a slash would produce a
            // double slash.
            Web.Source = new Uri(baseUrl + "/docs/manual.html");
        }
        catch (Exception ex)
        {
            App.LogError("UserManualWindow.Init", ex);
            ShowError("Couldn't load the manual. Check your connection and try again.");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
