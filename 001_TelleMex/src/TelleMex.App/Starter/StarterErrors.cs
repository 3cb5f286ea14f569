/*
 * Fixed error records for the starter stages. Their titles and messages are Polish text that
 * StarterText translates at display time, and CanContinue marks whether the start may go on
 * despite the error. ClassifyManifest maps network errors and timeouts (HttpClient timeouts
 * surface as OperationCanceledException) to ManifestOffline, signature errors to
 * ManifestSignature, and anything else to ManifestInvalid. ClassifyVerify first checks an
 * InvalidOperationException for an exact, ordinal message prefix. It then sends manifest-type
 * exceptions through ClassifyManifest, so a CryptographicException still becomes
 * ManifestSignature, and turns every other exception into VerifyFailed.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace TelleMex.App.Starter;

/// <summary>Błąd etapu startera: kod do zgłoszeń, tytuł i treść po polsku (tłumaczy <see cref="StarterText"/>).</summary>
public sealed record StarterError(string Code, string Title, string Message, bool CanContinue);

/// <summary>Błędy kolejnych etapów startera i ich rozpoznawanie z wyjątków.</summary>
public static class StarterErrors
{
    /// <summary>
    /// A damaged starter.json only costs the user their settings, so this error allows continuing.
    /// </summary>
    public static readonly StarterError ConfigStarter = new("CONFIG_STARTER", "Ustawienia startera",
        "Plik starter.json jest uszkodzony – użyto ustawień domyślnych.", true);

    /// <summary>
    /// A missing or damaged launcher.json stops the start, because reinstalling is the only
    /// suggested way out.
    /// </summary>
    public static readonly StarterError ConfigMissing = new("CONFIG_MISSING", "Brak konfiguracji",
        "Nie znaleziono pliku launcher.json obok launchera. Zainstaluj launcher ponownie.", false);

    public static readonly StarterError ConfigInvalid = new("CONFIG_INVALID", "Błędna konfiguracja",
        "Plik launcher.json jest uszkodzony. Zainstaluj launcher ponownie.", false);

    public static readonly StarterError ManifestOffline = new("MANIFEST_OFFLINE", "Brak połączenia",
        "Nie udało się pobrać manifestu aktualizacji. Sprawdź połączenie z internetem.", true);

    /// <summary>
    /// A bad signature cannot be continued past. The message promises that nothing will be
    /// downloaded.
    /// </summary>
    public static readonly StarterError ManifestSignature = new("MANIFEST_SIGNATURE", "Nieprawidłowy podpis",
        "Podpis manifestu aktualizacji się nie zgadza. Ze względów bezpieczeństwa nic nie zostanie pobrane.", false);

    public static readonly StarterError ManifestInvalid = new("MANIFEST_INVALID", "Uszkodzony manifest",
        "Manifest aktualizacji jest nieprawidłowy. Spróbuj ponownie za chwilę.", false);

    /// <summary>
    /// This record is chosen only when the exception message starts exactly with the text that
    /// ClassifyVerify checks. Rewording that message in the thrower sends it to VerifyFailed
    /// instead.
    /// </summary>
    public static readonly StarterError LauncherOutdated = new("LAUNCHER_OUTDATED", "Nowa wersja launchera",
        "Ta wersja launchera jest za stara – launcher zaktualizuje się po starcie.", true);

    public static readonly StarterError VerifyFailed = new("VERIFY_FAILED", "Błąd plików gry",
        "Nie udało się sprawdzić plików klienta. Launcher naprawi je po starcie.", true);

    /// <summary>
    /// The Code values are what the UI shows as the error code, so changing one changes what users
    /// report.
    /// </summary>
    public static readonly StarterError StatusTimeout = new("STATUS_TIMEOUT", "Serwer niedostępny",
        "Serwer logowania Dalsavik nie odpowiada. Możesz otworzyć launcher i spróbować później.", true);

    public static readonly StarterError Unexpected = new("STARTER_FAILED", "Coś poszło nie tak",
        "Start nie powiódł się. Szczegóły znajdziesz w dzienniku startera.", true);

    /// <summary>Etap 2: sieć (także przekroczony czas), podpis RSA albo treść manifestu.</summary>
    public static StarterError ClassifyManifest(Exception ex) => ex switch
    {
        HttpRequestException or OperationCanceledException => ManifestOffline,
        CryptographicException => ManifestSignature,
        _ => ManifestInvalid
    };

    /// <summary>Etap 3: za stary launcher (komunikat ClientUpdater), błędy ponownie pobranego manifestu, reszta to pliki.</summary>
    public static StarterError ClassifyVerify(Exception ex) => ex switch
    {
        InvalidOperationException when ex.Message.StartsWith("Wymagany nowszy launcher", StringComparison.Ordinal) => LauncherOutdated,
        HttpRequestException or OperationCanceledException or CryptographicException => ClassifyManifest(ex),
        _ => VerifyFailed
    };
}
