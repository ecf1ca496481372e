namespace SelreLor.Desktop.Services;

public class ApiException : Exception
{
    /// <summary>
    /// The view models sign out to the login screen on this flag.
    /// </summary>
    public bool IsAuthError { get; }
    public bool IsOffline { get; }
    public ApiException(string message, bool isAuthError = false, bool isOffline = false)
        : base(message) { IsAuthError = isAuthError; IsOffline = isOffline; }
}
