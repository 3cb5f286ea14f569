/*
 * A WPF control that builds, in code, a registration form for a new account and character, checks
 * the input locally and against a JSON endpoint, and swaps in a confirmation panel on success.
 * Each edit to the e-mail or name box clears its ok flag, bumps a sequence counter and restarts a
 * 600 ms timer. When the timer fires, a check is POSTed, and the reply is dropped if the counter
 * has moved since. Password rules are checked locally on every change. Refresh enables the create
 * button only when both server checks passed, the password meets every rule, the repeat matches
 * and no create request is running. All server calls go through PostAsync, which yields null for
 * an unreachable server, a 5xx status or an unreadable body.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelleMex.App;

/// <summary>
/// Disposable so the owner can cancel pending requests and stop both debounce timers when the view
/// is discarded.
/// </summary>
public sealed class AccountView : UserControl, IDisposable
{
    /// <summary>
    /// Passing explicit options replaces the web defaults PostAsJsonAsync would otherwise use,
    /// whose camelCase policy would rename members. With no naming policy, request properties go
    /// out exactly as spelled, e.g. action and character_name.
    /// </summary>
    private static readonly JsonSerializerOptions Exact = new() { PropertyNamingPolicy = null };
    /// <summary>
    /// One client shared by every instance; a request over 15 s ends in TaskCanceledException,
    /// which PostAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xD8, 0xBD, 0x80));
    private static readonly Brush Ice = new SolidColorBrush(Color.FromRgb(0x91, 0xC9, 0xD2));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x91, 0xAA, 0xB7));
    private static readonly Brush Good = new SolidColorBrush(Color.FromRgb(0x6F, 0xBF, 0x8F));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xE0, 0x80, 0x6E));
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

    private readonly Uri endpoint;
    private readonly Func<string> language;
    private readonly Action? openGame;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Debounce: each edit stops and restarts the timer, so a check goes out only after 600 ms
    /// without typing.
    /// </summary>
    private readonly DispatcherTimer emailTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer nameTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    /// <summary>
    /// Placeholders; Build replaces every control below with a fresh one each time it runs.
    /// </summary>
    private TextBox email = new();
    private TextBox character = new();
    private PasswordBox password = new();
    private PasswordBox repeat = new();
    private TextBlock emailNote = new();
    private TextBlock passwordNote = new();
    private TextBlock repeatNote = new();
    private TextBlock nameNote = new();
    private TextBlock formNote = new();
    /// <summary>
    /// Maps the keys len, lower, upper, digit and chars to their checklist lines. It is filled in
    /// Build, and UpdateRules reads it, so UpdateRules needs Build to have run first.
    /// </summary>
    private readonly Dictionary<string, TextBlock> rules = [];
    private Button male = new();
    private Button female = new();
    private Button create = new();
    private Button roll = new();
    /// <summary>
    /// Sent unchanged in the create request; Build resets it to "male".
    /// </summary>
    private string sex = "male";
    /// <summary>
    /// True only after the server accepted the text currently in the box; any edit resets it to
    /// false.
    /// </summary>
    private bool emailOk;
    private bool nameOk;
    /// <summary>
    /// True while a create request is in flight; it makes CreateAsync ignore further clicks and
    /// keeps Refresh from enabling the button.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Lets Loaded build the form only once, so re-adding the control to the tree does not wipe
    /// what the user typed.
    /// </summary>
    private bool built;
    /// <summary>
    /// Each edit increments these counters. An async check keeps a snapshot and discards its reply
    /// when the counter no longer matches, meaning the text changed during the request.
    /// </summary>
    private int emailSeq;
    private int nameSeq;

    /// <summary>
    /// language is called on every T call, so text follows the language in effect when the form is
    /// built; openGame is optional and only used from the success screen.
    /// </summary>
    public AccountView(Uri endpoint, Func<string> language, Action? openGame = null)
    {
        this.endpoint = endpoint;
        this.language = language;
        this.openGame = openGame;
        // Stopping before the await makes each pause in typing fire exactly one check, not one
        // every 600 ms while the request runs.
        emailTimer.Tick += async (_, _) => { emailTimer.Stop(); await CheckEmailAsync(); };
        nameTimer.Tick += async (_, _) => { nameTimer.Stop(); await CheckNameAsync(); };
        // Build on first display.
        Loaded += (_, _) => { if (!built) Rebuild(); };
    }

    public void Dispose()
    {
        // Cancelling the shared token aborts any in-flight POST, and PostAsync then returns null.
        lifetime.Cancel();
        emailTimer.Stop();
        nameTimer.Stop();
    }

    /// <summary>
    /// Returns the second argument only when language() returns exactly "en"; any other value,
    /// including "EN", gets the first.
    /// </summary>
    private string T(string pl, string en)
        => language() == "en" ? en : pl;

    /// <summary>
    /// FindResource throws when the key is not found, so every style named in Build must be
    /// reachable from this control.
    /// </summary>
    private Style S(string key)
        => (Style)FindResource(key);

    private TextBlock Label(string text)
        => new()
        {
            Text = text, FontSize = 11, Foreground = Ice,
            Margin = new Thickness(0, 9, 0, 5)
        };

    /// <summary>
    /// MinHeight keeps the layout from jumping when a note's text is cleared.
    /// </summary>
    private static TextBlock Note()
        => new()
        {
            FontSize = 11, Foreground = Muted,
            Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap,
            MinHeight = 14
        };

    /// <summary>Build or rebuild the form.</summary>
    public void Rebuild()
    {
        // Set before building so a later Loaded event does not build the form a second time.
        built = true;
        Build();
    }

    /// <summary>
    /// Resets the validation state, recreates every control, wires handlers, lays out the two
    /// columns, then syncs sex highlight, password rules and button state.
    /// </summary>
    private void Build()
    {
        // Cleared because the requirements loop below refills it with new TextBlocks.
        rules.Clear();
        sex = "male";
        emailOk = false;
        nameOk = false;

        email = new TextBox { Style = S("InputBox"), Height = 38 };
        character = new TextBox { Style = S("InputBox"), MaxLength = 29, Height = 38 };
        // The 29-character cap equals the upper length bound, so the length rule can fail only by
        // being too short.
        password = new PasswordBox { Style = S("InputPassword"), MaxLength = 29, Height = 38 };
        repeat = new PasswordBox { Style = S("InputPassword"), MaxLength = 29, Height = 38 };
        emailNote = Note();
        passwordNote = Note();
        repeatNote = Note();
        nameNote = Note();
        formNote = Note();
        formNote.FontSize = 13;
        formNote.MinHeight = 20;

        email.TextChanged += (_, _) =>
        {
            emailOk = false;
            emailSeq++;
            emailTimer.Stop();
            // A null Tag returns the box to its neutral look until a check marks it.
            email.Tag = null;
            if (email.Text.Length == 0) emailNote.Text = "";
            else if (!EmailPattern.IsMatch(email.Text.Trim()))
                Mark(email, emailNote, T("Podaj poprawny adres e-mail", "Enter a valid e-mail address"), false);
            else
            {
                emailNote.Text = T("Sprawdzanie…", "Checking…");
                emailNote.Foreground = Muted;
                emailTimer.Start();
            }
            Refresh();
        };
        // Refresh runs last so the button reflects both the rule and the match updates.
        password.PasswordChanged += (_, _) => { UpdateRules(); UpdateRepeat(); Refresh(); };
        repeat.PasswordChanged += (_, _) => { UpdateRepeat(); Refresh(); };
        character.TextChanged += (_, _) =>
        {
            nameOk = false;
            nameSeq++;
            nameTimer.Stop();
            character.Tag = null;
            // Text that is only spaces counts as empty. The name rules shown on the right are not
            // checked locally, only by the server.
            if (character.Text.Trim().Length == 0) nameNote.Text = "";
            else
            {
                nameNote.Text = T("Sprawdzanie…", "Checking…");
                nameNote.Foreground = Muted;
                nameTimer.Start();
            }
            Refresh();
        };

        male = SexButton(T("Mężczyzna", "Male"), "male");
        female = SexButton(T("Kobieta", "Female"), "female");
        roll = new Button
        {
            Content = T("Losuj", "Random"),
            Style = S("SecondaryButton"),
            FontSize = 11, Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(10, 0, 0, 0), Height = 38
        };
        // The generated name flows into the name box and goes through the same debounced
        // availability check.
        roll.Click += async (_, _) => await RollNameAsync();
        create = new Button
        {
            Content = T("UTWÓRZ KONTO I POSTAĆ", "CREATE ACCOUNT AND CHARACTER"),
            Style = S("PrimaryButton"),
            FontSize = 14, Padding = new Thickness(20, 11, 20, 11),
            IsEnabled = false, Margin = new Thickness(0, 10, 0, 0)
        };
        create.Click += async (_, _) => await CreateAsync();

        // Form column.
        var dock = new DockPanel();
        // In a DockPanel the last child fills the remaining space, so the button docked right must
        // be added before the name box.
        DockPanel.SetDock(roll, Dock.Right);
        dock.Children.Add(roll);
        dock.Children.Add(character);

        var sexGrid = new UniformGrid { Columns = 2 };
        sexGrid.Children.Add(male);
        sexGrid.Children.Add(female);

        var form = new StackPanel { Margin = new Thickness(30, 20, 30, 18) };
        form.Children.Add(new TextBlock { Text = T("NOWE KONTO", "NEW ACCOUNT"), Style = S("Eyebrow") });
        form.Children.Add(new TextBlock { Text = T("Dołącz do świata Galmelin", "Join the world of Dalsavik"), Style = S("SectionTitle") });
        form.Children.Add(Label(T("E-MAIL", "E-MAIL")));
        form.Children.Add(email);
        form.Children.Add(emailNote);
        form.Children.Add(Label(T("HASŁO", "PASSWORD")));
        form.Children.Add(password);
        form.Children.Add(passwordNote);
        form.Children.Add(Label(T("POWTÓRZ HASŁO", "REPEAT PASSWORD")));
        form.Children.Add(repeat);
        form.Children.Add(repeatNote);
        form.Children.Add(Label(T("NAZWA POSTACI", "CHARACTER NAME")));
        form.Children.Add(dock);
        form.Children.Add(nameNote);
        form.Children.Add(Label(T("PŁEĆ POSTACI", "CHARACTER SEX")));
        form.Children.Add(sexGrid);
        form.Children.Add(create);
        form.Children.Add(formNote);

        // Requirements column.
        var panel = new StackPanel { Margin = new Thickness(26, 26, 30, 26) };
        panel.Children.Add(new TextBlock { Text = T("WYMAGANIA", "REQUIREMENTS"), Style = S("Eyebrow") });
        panel.Children.Add(new TextBlock { Text = T("Hasło", "Password"), Style = S("SectionTitle"), FontSize = 17, Margin = new Thickness(0, 0, 0, 12) });
        // These keys must match those UpdateRules passes to Set.
        foreach ((string key, string pl, string en) in new[]
        {
            ("len", "10–29 znaków", "10–29 characters"),
            ("lower", "Mała litera", "A lowercase letter"),
            ("upper", "Wielka litera", "An uppercase letter"),
            ("digit", "Cyfra", "A digit"),
            ("chars", "Tylko litery i cyfry", "Letters and digits only")
        })
        {
            // The marker plus two spaces is exactly three characters, which UpdateRules strips
            // with [3..]; a different prefix length would cut the label.
            var rule = new TextBlock
            {
                Text = "○  " + T(pl, en), FontSize = 13, Foreground = Muted,
                Margin = new Thickness(0, 0, 0, 8)
            };
            rules[key] = rule;
            panel.Children.Add(rule);
        }
        panel.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(0x55, 0xD8, 0xBD, 0x80)), Margin = new Thickness(0, 12, 0, 14) });
        panel.Children.Add(new TextBlock { Text = T("Nazwa postaci", "Character name"), Style = S("SectionTitle"), FontSize = 17, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock
        {
            Style = S("Description"), FontSize = 12, LineHeight = 19,
            Text = T("Tylko litery i spacje, co najmniej 4 litery. Każde słowo zaczyna się wielką literą. Nie możesz użyć nazw zarezerwowanych.",
                     "Letters and spaces only, at least 4 letters. Each word starts with a capital letter. Reserved names are not allowed.")
        });
        panel.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(0x55, 0xD8, 0xBD, 0x80)), Margin = new Thickness(0, 14, 0, 14) });
        panel.Children.Add(new TextBlock
        {
            Style = S("Description"), FontSize = 12, LineHeight = 19,
            Text = T("Konto działa na stronie, w launcherze i w grze. Profesję wybierzesz w świecie gry.",
                     "One account works on the website, in the launcher and in the game. You choose the profession in game.")
        });

        var grid = new Grid();
        // A 1.3 to 1 star split gives the form column about 57% of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var divider = new System.Windows.Controls.Border
        {
            Width = 1, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 22),
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0xD8, 0xBD, 0x80))
        };
        grid.Children.Add(form);
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        // The divider stays in column 0, aligned right, so it draws the line between the columns;
        // added last, it sits on top.
        grid.Children.Add(divider);

        var surface = new ChromeSurface
        {
            Style = S("PanelSurface"),
            Child = grid,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 980
        };
        // Lets the card scroll vertically when the window is shorter than the form.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = surface;
        scroll.Padding = new Thickness(0, 6, 8, 6);
        Content = scroll;

        // With an empty password, UpdateRules paints every rule muted and Refresh leaves the
        // button disabled.
        SelectSex("male");
        UpdateRules();
        Refresh();
    }

    private Button SexButton(string text, string value)
    {
        var button = new Button
        {
            Content = text, Style = S("SecondaryButton"), FontSize = 12,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, value == "male" ? 6 : 0, 0),
            Tag = value
        };
        button.Click += (_, _) => SelectSex(value);
        return button;
    }

    private void SelectSex(string value)
    {
        sex = value;
        foreach (var button in new[] { male, female })
        {
            // The Tag set in SexButton identifies each button, so exactly one of the pair is
            // highlighted.
            bool on = (string)button.Tag == value;
            button.BorderBrush = on ? Gold : new SolidColorBrush(Color.FromArgb(0x55, 0xA7, 0xBB, 0xCB));
            button.Foreground = on ? new SolidColorBrush(Color.FromRgb(0xFF, 0xE9, 0xB4)) : new SolidColorBrush(Color.FromRgb(0xB8, 0xC8, 0xD0));
            button.BorderThickness = new Thickness(on ? 2 : 1);
        }
    }

    private void Mark(Control box, TextBlock note, string text, bool ok)
    {
        // The Tag carries "ok" or "error" for the box, while null elsewhere means neutral.
        box.Tag = ok ? "ok" : "error";
        note.Text = text;
        note.Foreground = ok ? Good : Bad;
    }

    private void UpdateRules()
    {
        string value = password.Password;
        void Set(string key, bool ok)
        {
            var tb = rules[key];
            // Strips the three-character marker, keeping only the label so the marker can be
            // swapped.
            string label = tb.Text[3..];
            tb.Text = (ok ? "●  " : "○  ") + label;
            // A met rule is Good. An unmet rule is Muted while the password is empty and Bad
            // otherwise. For "abc", lower is Good and the other four are Bad.
            tb.Foreground = ok ? Good : (value.Length == 0 ? Muted : Bad);
        }
        int n = value.Length;
        Set("len", n >= 10 && n <= 29);
        Set("lower", value.Any(char.IsAsciiLetterLower));
        Set("upper", value.Any(char.IsAsciiLetterUpper));
        Set("digit", value.Any(char.IsAsciiDigit));
        // Needs a non-empty value because All is true for an empty sequence.
        Set("chars", value.Length > 0 && value.All(char.IsAsciiLetterOrDigit));
        password.Tag = value.Length == 0 ? null : (PasswordValid() ? "ok" : "error");
    }

    /// <summary>
    /// The same five rules as the checklist, combined. "Abcdefghi1" (10 characters) passes;
    /// "Abcdefgh1!" fails on the "!".
    /// </summary>
    private bool PasswordValid()
    {
        string value = password.Password;
        int n = value.Length;
        return n >= 10 && n <= 29
            && value.All(char.IsAsciiLetterOrDigit)
            && value.Any(char.IsAsciiLetterLower)
            && value.Any(char.IsAsciiLetterUpper)
            && value.Any(char.IsAsciiDigit);
    }

    private void UpdateRepeat()
    {
        // An empty repeat shows no mark, but Refresh still requires the two passwords to be equal.
        if (repeat.Password.Length == 0) { repeat.Tag = null; repeatNote.Text = ""; return; }
        bool same = repeat.Password == password.Password;
        Mark(repeat, repeatNote, same ? T("Hasła są takie same", "Passwords match") : T("Hasła się różnią", "Passwords do not match"), same);
    }

    private void Refresh()
    {
        if (create is null) return;
        // Any one failing condition keeps the button off; this is the only place it is enabled.
        create.IsEnabled = !busy && emailOk && nameOk && PasswordValid() && repeat.Password == password.Password;
    }

    /// <summary>Null when the server is unreachable.</summary>
    private async Task<JsonElement?> PostAsync(object body)
    {
        // Status codes below 500, including 4xx, still have their body parsed like a success body.
        // Only the four listed exception types become null; any other exception propagates to the
        // caller.
        try
        {
            using HttpResponseMessage response = await Http.PostAsJsonAsync(endpoint, body, Exact, lifetime.Token);
            if (!response.IsSuccessStatusCode && (int)response.StatusCode >= 500) return null;
            return await response.Content.ReadFromJsonAsync<JsonElement>(lifetime.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the reply is a JSON object whose named property is a string.
    /// </summary>
    private static string? Str(JsonElement? json, string name)
        => json is { ValueKind: JsonValueKind.Object } element
            && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// True only for a JSON true value; a missing property, the string "true" or the number 1 all
    /// give false.
    /// </summary>
    private static bool Flag(JsonElement? json, string name)
        => json is { ValueKind: JsonValueKind.Object } element
            && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private async Task CheckEmailAsync()
    {
        // Takes the snapshot before the await so an edit made during the request can be detected.
        int seq = emailSeq;
        string value = email.Text.Trim();
        // Returns silently on malformed text, without changing the note.
        if (!EmailPattern.IsMatch(value)) return;
        JsonElement? json = await PostAsync(new { action = "checkemail", key = value });
        // The box was edited while the request ran, so this reply describes stale text.
        if (seq != emailSeq) return;
        if (json is null)
        {
            Mark(email, emailNote, T("Nie można połączyć z serwerem", "Cannot reach the server"), false);
            return;
        }
        emailOk = Flag(json, "IsValid");
        // When the server rejects the address, its errorMessage is shown, or a generic line if
        // that is blank.
        Mark(email, emailNote, emailOk ? T("Adres jest wolny", "Address is available") : ServerMessage(Str(json, "errorMessage")), emailOk);
        Refresh();
    }

    private async Task CheckNameAsync()
    {
        int seq = nameSeq;
        string value = character.Text.Trim();
        if (value.Length == 0) return;
        // The trimmed name is sent, so leading or trailing spaces never reach the server.
        JsonElement? json = await PostAsync(new { action = "checkcharactername", name = value });
        if (seq != nameSeq) return;
        if (json is null)
        {
            Mark(character, nameNote, T("Nie można połączyć z serwerem", "Cannot reach the server"), false);
            return;
        }
        nameOk = Flag(json, "IsAvailable");
        Mark(character, nameNote, nameOk ? T("Nazwa jest wolna", "Name is available") : ServerMessage(Str(json, "errorMessage")), nameOk);
        Refresh();
    }

    private async Task RollNameAsync()
    {
        // Disabled during the request so repeated clicks cannot stack requests. On failure nothing
        // is shown and the button comes back.
        roll.IsEnabled = false;
        JsonElement? json = await PostAsync(new { action = "generatecharactername" });
        roll.IsEnabled = true;
        string? generated = Str(json, "GeneratedName");
        // Setting Text raises TextChanged, which resets nameOk and schedules a check of the
        // generated name.
        if (generated is { Length: > 0 }) character.Text = generated;
    }

    private string ServerMessage(string? message)
        => string.IsNullOrWhiteSpace(message) ? T("Wartość odrzucona przez serwer", "The server rejected this value") : message!;

    private async Task CreateAsync()
    {
        // Guards against a second click arriving before the button is disabled.
        if (busy) return;
        busy = true;
        create.IsEnabled = false;
        formNote.Foreground = Muted;
        formNote.Text = T("Tworzenie konta…", "Creating the account…");
        // The e-mail and name are trimmed as in the checks, while the password is sent exactly as
        // typed.
        JsonElement? json = await PostAsync(new
        {
            action = "createaccountandcharacter",
            email = email.Text.Trim(),
            password = password.Password,
            character_name = character.Text.Trim(),
            sex
        });
        // Cleared before branching so Refresh can re-enable the button after a failure if the form
        // is still valid.
        busy = false;
        if (json is null)
        {
            formNote.Foreground = Bad;
            formNote.Text = T("Serwer jest chwilowo niedostępny. Spróbuj ponownie za chwilę.", "The server is temporarily unavailable. Please try again shortly.");
            Refresh();
            return;
        }
        // Only a JSON true Success counts; any other reply falls through to the error message.
        if (Flag(json, "Success"))
        {
            ShowSuccess(email.Text.Trim(), character.Text.Trim());
            return;
        }
        formNote.Foreground = Bad;
        formNote.Text = ServerMessage(Str(json, "errorMessage"));
        Refresh();
    }

    private void ShowSuccess(string mail, string name)
    {
        // Credentials are one-shot: never keep the password in a hidden field
        // longer than it takes to send it.
        password.Clear();
        // Clearing raises PasswordChanged, so the checklist and match note reset too.
        repeat.Clear();
        var play = new Button
        {
            Content = T("GOTOWE", "DONE"), Style = S("PrimaryButton"), FontSize = 15,
            Padding = new Thickness(40, 12, 40, 12), Margin = new Thickness(0, 22, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Calls openGame when one was given, then rebuilds a fresh, empty form for next time.
        play.Click += (_, _) => { openGame?.Invoke(); Rebuild(); };
        var content = new StackPanel { Margin = new Thickness(46, 38, 46, 38), MinWidth = 420 };
        content.Children.Add(new TextBlock { Text = T("KONTO UTWORZONE", "ACCOUNT CREATED"), Style = S("Eyebrow"), Foreground = Good, HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(new TextBlock { Text = T("Witaj w Ralrorix, ", "Welcome to Dalsavik, ") + name, Style = S("SectionTitle"), TextAlignment = TextAlignment.Center });
        content.Children.Add(new TextBlock
        {
            Style = S("Description"), TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
            Text = T($"Zaloguj się w grze adresem {mail} i swoim hasłem. Postać „{name}” czeka w świątyni.",
                     $"Log in to the game with {mail} and your password. Your character \"{name}\" is waiting in the temple.")
        });
        content.Children.Add(play);
        // Replaces the whole form with the confirmation card until Rebuild runs.
        Content = new ChromeSurface { Style = S("PanelSurface"), Child = content, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }
}
