/*
 * Reads encyclopedia content as text from a relative path, with cancellation.
 */
namespace TelleMex.Core;

public interface IEncyclopediaStore
{
    Task<string> ReadAsync(string relativePath, CancellationToken cancellationToken);
}
