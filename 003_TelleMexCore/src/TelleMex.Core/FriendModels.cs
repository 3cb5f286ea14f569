namespace TelleMex.Core;

/// <summary>
/// Um membro da lista de amigos.
/// </summary>
/// <param name="Name">Nome do personagem.</param>
/// <param name="IsOnline">Se está online agora.</param>
/// <param name="AddedAt">Data em que foi adicionado à lista.</param>
public sealed record FriendEntry(
    string Name,
    bool IsOnline,
    string? AddedAt);
