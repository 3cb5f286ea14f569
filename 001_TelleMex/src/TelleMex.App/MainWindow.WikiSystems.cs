/*
 * Shows the details of one wiki system entry, chosen by a prefixed id string. The prefix (quest:,
 * ach:, talent:, echo, forge:) decides which system JSON document wikiSession.SystemAsync loads,
 * and the rest of the id is matched against entries inside that document. Output is appended in
 * order through AddTitle, AddLine and AddBlock. Each branch disposes its document with using when
 * it ends, so no JsonElement read from it may be kept after the branch.
 */
using System.Windows;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private async Task FillSystemDetailAsync(string id)
    {
        // Without a loaded session there is nothing to read, so the panel is left as it is.
        if (wikiSession == null) return;
        // Prefix checks are ordinal, and each slice length matches its prefix: "quest:" is 6
        // characters, so "quest:12" yields the key "12".
        if (id.StartsWith("quest:", StringComparison.Ordinal))
        {
            using var q = await wikiSession.SystemAsync("quests", closing.Token);
            var qRoot = q.RootElement;
            if (qRoot.TryGetProperty("quests", out var qs))
                foreach (var e in qs.EnumerateArray())
                {
                    // A string id is compared directly; otherwise the raw JSON text of the id is
                    // used, so a numeric id 12 matches "12". GetProperty needs the id property to
                    // be present.
                    if ((Text(e, "id") ??
                         e.GetProperty("id").ToString()) !=
                        id[6..])
                        continue;
                    // The loop does not stop at the first match, so every entry sharing the id is
                    // rendered one after another.
                    AddTitle(Named(e, "name"));
                    AddLine($"size {Text(e, "size") ?? "—"} · cooldown {(Int(e, "cooldown")?.ToString() ?? "—")}s" +
                            (Flag(e, "rarity") ? " · rarity" : ""));
                    // Levels are joined with dashes, so [1, 50, 100] prints as "poziomy:
                    // 1-50-100".
                    if (e.TryGetProperty("levels", out var levels) &&
                        levels.ValueKind == System.Text.Json.JsonValueKind.Array)
                        AddLine("poziomy: " +
                                string.Join("-", levels.EnumerateArray().Select(v => v.ToString())));
                    if (e.TryGetProperty("stages", out var stages))
                        AddLine("etapy: " +
                                string.Join(", ",
                                    stages.EnumerateArray().Select(v => v.ToString())));
                    if (e.TryGetProperty("set", out var set) &&
                        set.ValueKind == System.Text.Json.JsonValueKind.Object)
                        AddLine(
                            $"set {Text(set, "kind")} lvl {Int(set, "level")}");
                    if (e.TryGetProperty("teleport", out var tp) &&
                        tp.ValueKind == System.Text.Json.JsonValueKind.Object)
                        AddLine(
                            $"teleport {Int(tp, "x")}, {Int(tp, "y")}, {Int(tp, "z")}");
                }
            // The reward formula and maxPlayers come from the document root, outside the loop, so
            // they print even when no quest matched the id.
            if (qRoot.TryGetProperty("reward", out var rw) &&
                rw.ValueKind == System.Text.Json.JsonValueKind.Object)
                AddLine(UiText.T("Nagroda (formuła)") +
                        $": expPerHp {(rw.TryGetProperty("expPerHp", out var exp) ? exp.ToString() : "—")} · goldPerHp {(rw.TryGetProperty("goldPerHp", out var gold) ? gold.ToString() : "—")} · maxPlayers {Int(q.RootElement, "maxPlayers")}");
        }
        else if (id.StartsWith("ach:", StringComparison.Ordinal))
        {
            // "ach:" is 4 characters, so id[4..] is the achievement key.
            using var a = await wikiSession.SystemAsync("achievements", closing.Token);
            if (a.RootElement.TryGetProperty("achievements", out var ach))
                foreach (var e in ach.EnumerateArray())
                {
                    if ((Text(e, "id") ??
                         e.GetProperty("id").ToString()) !=
                        id[4..])
                        continue;
                    AddTitle(Text(e, "name") ?? "");
                    AddLine(Text(e, "description") ?? "");
                    // An achievement is marked disabled only when "enabled" is explicitly false; a
                    // missing property counts as enabled.
                    AddLine($"kategoria {Text(e, "category") ?? "—"} · grade {Int(e, "grade")} · punkty {Int(e, "points")} · trigger {Text(e, "trigger") ?? "—"}{(Flag(e, "secret") ? " · secret" : "")}{(e.TryGetProperty("enabled", out var en) && en.ValueKind == System.Text.Json.JsonValueKind.False ? " · wyłączone" : "")}");
                    if (e.TryGetProperty("monsters", out var mons))
                        AddLine("potwory: " +
                                string.Join(", ",
                                    mons.EnumerateArray().Select(v => v.GetString())));
                    // These lines appear only when Int returns a value; the empty property pattern
                    // matches any non-null result.
                    if (Int(e, "value") is { } v)
                        AddLine($"wartość: {v}");
                    if (Int(e, "target") is { } t)
                        AddLine($"cel: {t}");
                }
        }
        else if (id.StartsWith("talent:", StringComparison.Ordinal))
        {
            // The opcode, points-per-level and reset cost are system-wide and print for any talent
            // id, even one whose node is not found.
            using var t = await wikiSession.SystemAsync("talents", closing.Token);
            AddLine($"opcode {Int(t.RootElement, "opcode")} · " +
                    UiText.T("punkt co") +
                    $" {Int(t.RootElement, "levelsPerPoint")} lvl");
            if (t.RootElement.TryGetProperty("reset", out var reset))
                AddLine($"reset: {Int(reset, "goldPerLevel")} gold/lvl, min {Int(reset, "minGold")}");
            // Split with a limit of 2 keeps later colons in the node part: "talent:knight:a:b"
            // gives ["knight", "a:b"].
            var parts = id[7..].Split(':', 2); // talent:<vocation>:<node>
            // An id with no node part shows only the system-wide lines above.
            if (parts.Length == 2 &&
                t.RootElement.TryGetProperty("vocations", out var vocs))
                foreach (var v in vocs.EnumerateArray())
                {
                    if (Text(v, "id") != parts[0]) continue;
                    if (!v.TryGetProperty("trees", out var trees)) continue;
                    foreach (var tree in trees.EnumerateArray())
                        if (tree.TryGetProperty("nodes", out var nodes))
                            foreach (var node in nodes.EnumerateArray())
                            {
                                if (Text(node, "id") != parts[1]) continue;
                                AddTitle($"{VocationName(t.RootElement, parts[0])} · {Text(node, "name") ?? parts[1]}");
                                // The node is printed as its raw JSON text rather than as selected
                                // fields.
                                AddLine(node.ToString());
                            }
                }
        }
        else if (id.StartsWith("echo", StringComparison.Ordinal))
        {
            using var echo = await wikiSession.SystemAsync("echoRaids", closing.Token);
            AddTitle(UiText.T("Echo Raids"));
            AddLine($"opcode {Int(echo.RootElement, "opcode")} · announce {Int(echo.RootElement, "announceTime")}s · duration {Int(echo.RootElement, "duration")}s");
            if (echo.RootElement.TryGetProperty("schedule", out var sch))
                AddLine($"harmonogram włączony: {Flag(sch, "enabled")} · minPlayers {Int(sch, "minPlayers")}");
            if (echo.RootElement.TryGetProperty("exchange", out var exchange))
                AddBlock(UiText.T("Wymiana pyłu"), exchange.EnumerateArray().Select(item =>
                    $"{Text(item, "key")}  item {Int(item, "itemId")} ×{Int(item, "count")} za {Int(item, "price")} — " +
                    (item.TryGetProperty("desc", out var d) ? EncyclopediaReader.Localized(d, UiText.Language) : "")));
            // "echo-zone:" is 10 characters, so id[10..] is the zone id.
            if (id.StartsWith("echo-zone:", StringComparison.Ordinal) &&
                echo.RootElement.TryGetProperty("zones", out var zones))
                foreach (var z in zones.EnumerateArray())
                {
                    if (Text(z, "id") != id[10..]) continue;
                    // A localized name is used when the zone has one; otherwise the title falls
                    // back to the zone id, or to an empty string.
                    AddTitle(!z.TryGetProperty("name", out var n)
                        ? Text(z, "id") ??
                          ""
                        : EncyclopediaReader.Localized(n, UiText.Language));
                    if (z.TryGetProperty("hint", out var hint))
                        AddLine(EncyclopediaReader.Localized(hint, UiText.Language));
                    if (z.TryGetProperty("species", out var species))
                        AddLine("species: " + string.Join(", ",
                            species.EnumerateArray()
                                .Select(s => Text(s, "name") + " w" + Int(s, "weight"))));
                }
        }
        else if (id.StartsWith("forge:", StringComparison.Ordinal))
        {
            // GetValueOrDefault returns false for a system missing from the index, so the rarity
            // section is skipped rather than loaded. When present, it prints for every forge: id.
            if (wikiSession.Index.Systems.GetValueOrDefault("rarity"))
            {
                using var r =
                    await wikiSession.SystemAsync("rarity", closing.Token);
                AddTitle(UiText.T("Rzadkość setów Dalsavik"));
                AddLine(UiText.T("Losowanie 1–5 na kawałkach setów ze skrzyń set-quest. Guide kuźni klienta (Unidentified / kamienie) nie jest w tym pliku serwera."));
                if (r.RootElement.TryGetProperty("chances", out var ch))
                    AddLine("szanse: " + string.Join(", ",
                        ch.EnumerateArray().Select(row => row[0] + "=" + row[1] + "%")));
                if (r.RootElement.TryGetProperty("levels", out var lv))
                    foreach (var l in lv.EnumerateObject())
                        AddLine($"{l.Name} {Text(l.Value, "pl") ?? Text(l.Value, "title")} +{Int(l.Value, "percent")}%");
            }
            // The set section also needs the "sets" system in the index. "forge:set:" is 10
            // characters, so id[10..] is the set key.
            if (id.StartsWith("forge:set:", StringComparison.Ordinal) &&
                wikiSession.Index.Systems.GetValueOrDefault("sets"))
            {
                using var s =
                    await wikiSession.SystemAsync("sets", closing.Token);
                if (s.RootElement.TryGetProperty("sets", out var sets))
                    foreach (var e in sets.EnumerateArray())
                    {
                        if (Text(e, "key") != id[10..]) continue;
                        AddTitle(Named(e, "name"));
                        // The exclusive flag is read from the document root, not the set, and the
                        // concatenation prints the bool as True or False.
                        AddLine("lvl " + Int(e, "level") + " · exclusive " +
                                (s.RootElement.TryGetProperty(
                                     "exclusive", out var exclusive) &&
                                 exclusive.ValueKind == System.Text.Json.JsonValueKind.True));
                        if (e.TryGetProperty("pieces", out var pieces))
                            AddBlock(UiText.T("Części"),
                                pieces.EnumerateArray().Select(p =>
                                    $"{Text(p, "slot")}  {Text(p, "name")} #{Int(p, "id")}"));
                    }
            }
        }
    }
}
