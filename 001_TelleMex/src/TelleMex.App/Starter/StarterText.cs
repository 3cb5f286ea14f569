/*
 * Translates starter text keyed by its Polish original. When UiText.Language is "pl", the text
 * comes back unchanged. Any other language first looks the text up in the English table, then
 * falls back to UiText.T for keys it lacks. The keys include every Title and Message of
 * StarterErrors, so those records hold Polish text and are translated only at display time. A
 * Polish string in the code therefore needs an identical key here to be translated by this table.
 */
using TelleMex.Core;

namespace TelleMex.App.Starter;

/// <summary>Tłumaczenie tekstów startera (jak <see cref="UiText.T"/> dla launchera): klucze są polskie.</summary>
public static class StarterText
{
    /// <summary>
    /// Ordinal comparison means a key must match character for character, including the "…"
    /// ellipsis and the "–" dash. Three dots or a hyphen instead would miss and fall through to
    /// UiText.T. Entries are assigned through the indexer, so a repeated key overwrites the earlier
    /// value instead of throwing. "Serwer niedostępny" also serves as the StatusTimeout title.
    /// </summary>
    private static readonly Dictionary<string, string> English = new(StringComparer.Ordinal)
    {
        ["Sprawdzanie konfiguracji…"] = "Checking configuration…",
        ["Pobieranie manifestu aktualizacji…"] = "Downloading the update manifest…",
        ["Weryfikacja plików klienta…"] = "Verifying client files…",
        ["Łączenie z serwerem Dalsavik…"] = "Connecting to the Dalsavik server…",
        ["Wczytywanie zasobów launchera…"] = "Loading launcher resources…",
        ["Pierwsze uruchomienie – folder gry wybierzesz w launcherze"] = "First start – you will choose the game folder in the launcher",
        ["Launcher zaktualizuje się przed sprawdzeniem plików"] = "The launcher will update itself before checking files",
        ["Gra nie jest jeszcze zainstalowana – launcher ją pobierze"] = "The game is not installed yet – the launcher will download it",
        ["Zmienione pliki"] = "Changed files",
        ["aktualizację zrobi launcher"] = "the launcher will update them",
        ["Wszystkie pliki zgodne z manifestem"] = "All files match the manifest",
        ["Grafiki, czcionki i dźwięki interfejsu"] = "Interface graphics, fonts and sounds",
        ["graczy"] = "players",
        ["Uruchamianie…"] = "Starting…",
        ["Ponawianie…"] = "Retrying…",
        ["etap"] = "stage",
        ["Gotowe! Launcher pobierze aktualizację"] = "Ready! The launcher will download the update",
        ["Gotowe! Wszystkie pliki są aktualne"] = "Ready! All files are up to date",
        ["Wybierz wersję gry, aby kontynuować"] = "Choose a game version to continue",
        ["Do pobrania"] = "To download",
        ["zrobi to launcher po starcie"] = "the launcher will do it after start",
        ["niedostępna"] = "unavailable",
        ["Wymaga uprawnień konta"] = "Requires account permission",
        ["Kod błędu"] = "Error code",
        ["Serwer online"] = "Server online",
        ["Serwer niedostępny"] = "Server unavailable",
        ["Sprawdzanie serwera…"] = "Checking server…",
        ["zapamiętamy Twój wybór"] = "we will remember your choice",
        ["Wybierz wersję gry"] = "Choose the game version",
        ["GRAJ"] = "PLAY",
        ["Spróbuj ponownie"] = "Try again",
        ["Kontynuuj mimo to"] = "Continue anyway",
        ["Szczegóły"] = "Details",
        ["Ustawienia"] = "Settings",
        ["Minimalizuj"] = "Minimize",
        ["Zamknij"] = "Close",
        ["Wycisz dźwięk"] = "Mute sound",
        ["Głośność"] = "Volume",
        ["Ogranicz animacje"] = "Reduce motion",
        ["Pomiń intro"] = "Skip intro",
        ["Pełne sprawdzenie plików przy następnym starcie"] = "Full file check at the next start",
        ["Szeroki układ (od następnego startu)"] = "Wide layout (from the next start)",
        ["Ustawienia startera"] = "Starter settings",
        ["Plik starter.json jest uszkodzony – użyto ustawień domyślnych."] = "starter.json is damaged – default settings were used.",
        ["Brak konfiguracji"] = "Configuration missing",
        ["Nie znaleziono pliku launcher.json obok launchera. Zainstaluj launcher ponownie."] = "launcher.json was not found next to the launcher. Please reinstall the launcher.",
        ["Błędna konfiguracja"] = "Invalid configuration",
        ["Plik launcher.json jest uszkodzony. Zainstaluj launcher ponownie."] = "launcher.json is damaged. Please reinstall the launcher.",
        ["Brak połączenia"] = "No connection",
        ["Nie udało się pobrać manifestu aktualizacji. Sprawdź połączenie z internetem."] = "Could not download the update manifest. Check your internet connection.",
        ["Nieprawidłowy podpis"] = "Invalid signature",
        ["Podpis manifestu aktualizacji się nie zgadza. Ze względów bezpieczeństwa nic nie zostanie pobrane."] = "The update manifest signature does not match. Nothing will be downloaded for security reasons.",
        ["Uszkodzony manifest"] = "Damaged manifest",
        ["Manifest aktualizacji jest nieprawidłowy. Spróbuj ponownie za chwilę."] = "The update manifest is invalid. Please try again in a moment.",
        ["Nowa wersja launchera"] = "New launcher version",
        ["Ta wersja launchera jest za stara – launcher zaktualizuje się po starcie."] = "This launcher version is too old – the launcher will update itself after start.",
        ["Błąd plików gry"] = "Game files error",
        ["Nie udało się sprawdzić plików klienta. Launcher naprawi je po starcie."] = "Could not check the client files. The launcher will repair them after start.",
        ["Serwer logowania Dalsavik nie odpowiada. Możesz otworzyć launcher i spróbować później."] = "The Dalsavik login server does not respond. You can open the launcher and try later.",
        ["Coś poszło nie tak"] = "Something went wrong",
        ["Start nie powiódł się. Szczegóły znajdziesz w dzienniku startera."] = "The start failed. See the starter log for details."
    };

    /// <summary>Po polsku zwraca tekst bez zmian; tekstów spoza startera szuka w <see cref="UiText"/>.</summary>
    public static string T(string text) =>
        UiText.Language == "pl" ? text
        : English.TryGetValue(text, out var english) ? english
        : UiText.T(text);
}
