/*
 * Keeps one session string in the platform's secure storage under a fixed key. Remove is
 * synchronous, so ClearAsync returns an already completed task.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
namespace SelsaLin.Services;
public sealed class SecureSessionStore : ISecureSessionStore
{
    private const string CookieKey = "solvevan.fiyat.gny.session.v1";
    public Task<string?> ReadAsync() => SecureStorage.Default.GetAsync(CookieKey);
    public Task WriteAsync(string value) => SecureStorage.Default.SetAsync(CookieKey, value);
    public Task ClearAsync()
    {
        SecureStorage.Default.Remove(CookieKey);
        return Task.CompletedTask;
    }
}
