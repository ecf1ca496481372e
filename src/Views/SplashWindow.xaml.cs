/*
 * Splash screen that shows the active profile name only when one is set; otherwise the text keeps
 * its XAML visibility.
 */
using System.Windows;
using SelreLor.Desktop.Services;

namespace SelreLor.Desktop.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        if (AppPaths.ProfileName != null)
        {
            ProfileText.Text = AppPaths.ProfileName;
            ProfileText.Visibility = Visibility.Visible;
        }
    }
}
