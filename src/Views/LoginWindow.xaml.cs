using System.Windows;
using SelreLor.Desktop.Services;
using SelreLor.Desktop.ViewModels;

namespace SelreLor.Desktop.Views;

public partial class LoginWindow : Window
{
    private readonly LoginViewModel _vm = new();
    private bool _signedIn;

    public LoginWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Closing the sign-in window without signing in ends the app: nothing else is open.
        Closed += (_, _) => { if (!_signedIn) App.Current.ExitApp(); };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Busy) return;
        try
        {
            var ok = _vm.NeedsPasswordChange
                ? await _vm.ChangePasswordAsync(PasswordInput.Password, NewPasswordInput.Password, ConfirmPasswordInput.Password)
                : await _vm.SignInAsync(PasswordInput.Password);
            if (!ok) return;
        }
        catch (Exception ex)
        {
            _vm.Error = ex.Message;
            return;
        }
        AccountRegistry.Upsert(AppPaths.ProfileName, _vm.ServerUrl, _vm.Email.Trim());
        _signedIn = true;
        App.Current.ShowMain();
        Close();
    }
}
