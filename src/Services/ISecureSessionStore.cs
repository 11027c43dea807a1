namespace SelsaLin.Services;
/// <summary>
/// Keeps the server's session cookie between runs of the app.
/// </summary>
public interface ISecureSessionStore
{
    Task<string?> ReadAsync();
    Task WriteAsync(string value);
    Task ClearAsync();
}
