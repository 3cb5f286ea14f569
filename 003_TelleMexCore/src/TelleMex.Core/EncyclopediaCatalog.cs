using System.Text.Json.Serialization;

namespace TelleMex.Core;

/// <summary>
/// Jedna zakladka encyklopedii. <see cref="SystemKey"/> to klucz tablicy z manifestu,
/// z ktorego ta zakladka czerpie dane:
/// <code>
/// monsters -> potwory, items -> przedmioty, tasks -> taski, quests -> questy,
/// achievements -> osiagniecia, talents -> talenty, echoRaids -> echoRaids,
/// rarity -> rarity (Kuznia)
/// </code>
/// <see cref="Icon"/> to zasob w TelleMex/Assets/encyclopedia/. Po dodaniu nowej
/// zakladki dopisz PNG i wpis tutaj.
/// </summary>
public sealed record EncyclopediaTab(string Id, string Label, string SystemKey, string Icon);

/// <summary>
/// Sama definicja encyklopedii bez danych: zakladki i stale.
/// </summary>
public static class EncyclopediaCatalog
{
    /// <summary>Rozmiar strony siatki przedmiotow.</summary>
    public const int ItemPageSize = 30;

    /// <summary>Wersja schematu encyklopedii.</summary>
    public const int Schema = 1;

    /// <summary>
    /// Mapowanie zakladek na klucze tablic manifestu.
    /// </summary>
    public static readonly EncyclopediaTab[] Tabs =
    [
        new("tab-monsters", "Potwory", "monsters", "Assets/encyclopedia/tab-monsters.png"),
        new("tab-items", "Przedmioty", "items", "Assets/encyclopedia/tab-items.png"),
        new("tab-tasks", "Taski", "tasks", "Assets/encyclopedia/tab-tasks.png"),
        new("tab-quests", "Questy", "quests", "Assets/encyclopedia/tab-quests.png"),
        new("tab-achievements", "Osiagniecia", "achievements", "Assets/encyclopedia/tab-achievements.png"),
        new("tab-talents", "Talenty", "talents", "Assets/encyclopedia/tab-talents.png"),
        new("tab-echo", "Echo Raids", "echoRaids", "Assets/encyclopedia/tab-echo.png"),
        new("tab-forge", "Kuznia", "rarity", "Assets/encyclopedia/tab-forge.png")
    ];
}

/// <summary>
/// Wskaznik wydania bazy encyklopedii.
/// </summary>
/// <param name="Schema">Schemat bazy dostarczonej przez backend.</param>
/// <param name="Version">Opaque numer wydania: 20 znaków hex.</param>
public sealed record EncyclopediaPointer(int Schema, string Version);

/// <summary>
/// Wiersz potwora dla zakladki Potwory.
/// </summary>
/// <param name="Id">Klucz slownikowy w <c>monsters</c>.</param>
/// <param name="Name">Nazwa wyswietlana.</param>
/// <param name="Hp">HP potwora.</param>
/// <param name="Exp">Experience.</param>
/// <param name="Speed">Predkosc.</param>
/// <param name="SpawnCount">Liczba roznych spawnow.</param>
/// <param name="LocationCount">Liczba unikalnych lokacji.</param>
/// <param name="Immune">Immunes z manifestu.</param>
/// <param name="Elements">Elementy z manifestu.</param>
/// <param name="HasSprite">Czy po stronie pobierania powinien byc wlaczony sprite.</param>
/// <param name="LookType">ID klienta dla renderowania spritu; 0 gdy brak.</param>
public sealed record EncyclopediaMonsterRow(
    string Id,
    string Name,
    int Hp,
    int Exp,
    int Speed,
    int SpawnCount,
    int LocationCount,
    IReadOnlyList<string> Immune,
    IReadOnlyDictionary<string, int> Elements,
    bool HasSprite,
    int LookType,
    string Race = "");

/// <summary>
/// Wiersz taska. <see cref="MonsterIds"/> to identyfikatory potworow nalezacych do taska.
/// </summary>
public sealed record EncyclopediaTaskRow(string Id, string Name, IReadOnlyList<string> MonsterIds);
