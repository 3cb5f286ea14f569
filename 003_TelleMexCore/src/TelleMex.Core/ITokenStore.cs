/*
 * Persists one token: Load may return null, and Save and Clear replace or remove it.
 */
namespace TelleMex.Core;

public interface ITokenStore
{
    string? Load();
    void Save(string token);
    void Clear();
}
