using System.Text.Json.Serialization;

namespace TelleMex.Core;

/// <summary>
/// Wiersz przedmiotu dla renderera listy.
/// </summary>
/// <param name="Id">Klucz slownikowy w <c>items</c>, rozny od <see cref="ClientId"/>.</param>
/// <param name="Name">Wyswietlana nazwa przedmiotu.</param>
/// <param name="MonsterIds">
/// Identyfikatory potworow, ktore maja ten przedmiot w drop liscie. Lista moze byc pusta.
/// </param>
/// <param name="ClientId">Numer spritu w kliencie; <c>null</c> gdy manifest nie zna spritu.</param>
/// <param name="HasSprite">
/// Czy dla tego przedmiotu nalezy wlaczyc pobieranie spritow.
/// </param>
public sealed record EncyclopediaLootItemRow(
    string Id,
    string Name,
    IReadOnlyList<string> MonsterIds,
    int? ClientId,
    bool HasSprite,
    double ChancePercent = 0)
{
    public string ItemId => Id;
}
