/*
 * Wraps an API error message with flags marking authentication failures and offline network
 * errors.
 */
namespace SelreLor.Desktop.Services;

public class ApiException : Exception
{
    public bool IsAuthError { get; }
    public bool IsOffline { get; }
    public ApiException(string message, bool isAuth = false, bool isNetwork = false)
        : base(message) { IsAuthError = isAuth; IsOffline = isNetwork; }
}
