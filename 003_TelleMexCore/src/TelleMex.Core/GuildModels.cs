using System.Collections.Generic;

namespace TelleMex.Core;

/// <summary>
/// Um membro da guild.
/// </summary>
/// <param name="Name">Nome do personagem.</param>
/// <param name="Role">Cargo do membro na guild.</param>
/// <param name="Level">Level do personagem.</param>
/// <param name="Vocation">Vocação do personagem.</param>
/// <param name="IsOnline">Se o membro está online.</param>
/// <param name="JoinedAt">Data de entrada na guild.</param>
/// <param name="IsMine">Se este membro é o personagem logado no launcher.</param>
public sealed record GuildMember(
    string Name,
    string Role,
    int Level,
    string Vocation,
    bool IsOnline,
    string JoinedAt,
    bool IsMine = false);

/// <summary>
/// Um convite pendente para a guild.
/// </summary>
/// <param name="Id">ID do convite.</param>
/// <param name="PlayerName">Nome do jogador convidado.</param>
/// <param name="InvitedBy">Nome de quem fez o convite.</param>
/// <param name="CreatedAt">Data do convite.</param>
/// <param name="Direction">Direção do convite.</param>
public sealed record GuildInvite(
    int Id,
    string PlayerName,
    string InvitedBy,
    string CreatedAt,
    string Direction);

/// <summary>
/// Detalhes completos de uma guild.
/// </summary>
/// <param name="Id">ID da guild.</param>
/// <param name="Name">Nome da guild.</param>
/// <param name="Description">Descrição da guild.</param>
/// <param name="Motd">Mensagem do dia da guild.</param>
/// <param name="OwnerName">Nome do dono da guild.</param>
/// <param name="MemberCount">Quantidade total de membros.</param>
/// <param name="CreatedAt">Data de criação.</param>
/// <param name="MyRole">Cargo do personagem atual na guild.</param>
/// <param name="Members">Membros da guild.</param>
/// <param name="Invites">Convites pendentes.</param>
public sealed record GuildDetail(
    int Id,
    string Name,
    string Description,
    string Motd,
    string OwnerName,
    int MemberCount,
    string CreatedAt,
    string MyRole,
    IReadOnlyList<GuildMember> Members,
    IReadOnlyList<GuildInvite> Invites);

/// <summary>
/// Resumo de uma guild na listagem.
/// </summary>
/// <param name="Id">ID da guild.</param>
/// <param name="Name">Nome da guild.</param>
/// <param name="Role">Cargo do jogador logado.</param>
/// <param name="Members">Quantidade de membros.</param>
public sealed record GuildListItem(
    int Id,
    string Name,
    string Role,
    int Members);
