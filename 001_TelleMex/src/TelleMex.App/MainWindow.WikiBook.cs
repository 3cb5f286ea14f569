/*
 * Fills the main window's encyclopedia browser. It gathers rows from the current encyclopedia
 * session for the chosen tab and search text, shows them thirty to a page as clickable cards, and
 * paints the selected entry's details into a side panel. FillWikiBookAsync drives the work: it
 * takes a ticket, awaits the row builders, applies the rows on the UI thread and then paints the
 * detail. The row builders share the session, the search box text, the tab key in wikiKind and the
 * closing token. A selection is held as a prefixed id string such as "monster:12", and the detail
 * painter picks a branch by that prefix.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private async Task FillWikiBookAsync()
    {
        // Each call takes a fresh ticket. A later call raises wikiTicket, so the checks after each
        // await drop the rows of a call that has been overtaken instead of letting them overwrite
        // newer results.
        int ticket = ++wikiTicket;
        try
        {
            List<WikiBookRow> rows = await WikiRowsAsync();
            if (ticket != wikiTicket)
            {
                return;
            }
            // ApplyWikiRows touches controls, so when this code is not on the UI thread the rows
            // are applied through the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => ApplyWikiRows(rows, ticket));
            }
            else
            {
                ApplyWikiRows(rows, ticket);
            }
            // Checked again because a newer fill may have started while the rows were being
            // applied; only the latest call goes on to paint the detail.
            if (ticket != wikiTicket)
            {
                return;
            }

            await PaintWikiDetailAsync();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log(exception);
            if (ticket == wikiTicket)
            {
                WikiStatus.Text = UiText.T("Encyklopedia niedostępna");
            }
        }
    }

    private void ApplyWikiRows(List<WikiBookRow> rows, int ticket)
    {
        if (ticket != wikiTicket)
        {
            return;
        }

        // There is always at least one page, even with no rows. For example, 61 rows give 61 / 30
        // = 2.03, which rounds up to 3 pages, and 0 rows give 1 page.
        int pageCount = Math.Max(1, (int)Math.Ceiling(rows.Count / 30d));

        // Clamps the stored page into the new range, since a narrower search can shrink the count.
        // Index 4 with 3 pages becomes 2, and a negative index becomes 0.
        if (wikiBookPage >= pageCount)
        {
            wikiBookPage = pageCount - 1;
        }

        if (wikiBookPage < 0)
        {
            wikiBookPage = 0;
        }

        WikiPageLabel.Text = $"{wikiBookPage + 1} / {pageCount}";

        WikiPrev.IsEnabled = wikiBookPage > 0;
        WikiNext.IsEnabled = wikiBookPage + 1 < pageCount;

        // Page index 1 skips 30 rows and takes up to 30, that is rows 31 to 60.
        List<WikiBookRow> view = rows.Skip(wikiBookPage * 30).Take(30).ToList();
        WikiStatus.Text = rows.Count == 0 ? UiText.T("Brak wyników") : $"{rows.Count} · {UiText.T("maks. 30 na stronę")}";

        WikiList.Children.Clear();

        foreach (WikiBookRow row in view)
        {
            WikiList.Children.Add(WikiCard(row));
        }

        // With no selection yet, the first visible row is chosen so that the detail paint that
        // follows has an entry to show. This runs after the cards are built.
        if (wikiSelected == null && view.Count > 0)
        {
            wikiSelected = view[0].Id;
        }
    }

    /// <summary>
    /// Builds one list card. The highlight depends on whether the row's id equals wikiSelected at
    /// build time, and a click stores the id as the selection before calling PaintWikiBook.
    /// </summary>
    private Border WikiCard(WikiBookRow row)
    {
        bool selected = row.Id == wikiSelected;
        Border card = new()
        {
            Margin = new Thickness(0, 0, 0, 4),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 5, 8, 5),
            Background = new SolidColorBrush(selected ? Color.FromArgb(0x66, 0x1A, 0x4A, 0x5E) : Color.FromArgb(0x33, 0x07, 0x14, 0x1E)),
            BorderBrush = new SolidColorBrush(selected ? Color.FromRgb(0xE6, 0xD0, 0xA1) : Color.FromArgb(0x40, 0xD8, 0xBD, 0x80)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = row.Id,
        };


        DockPanel dock = new();

        // Uses a 32-pixel sprite box fed with either the item's client id or the creature look
        // type; each row sets at most one of them.
        FrameworkElement sprite = WikiSpriteBox(row.ItemClientId, row.LookType, 32);
        DockPanel.SetDock(sprite, Dock.Left);
        dock.Children.Add(sprite);

        StackPanel text = new() { Margin = new Thickness(8, 0, 0, 0) };
        text.Children.Add(new TextBlock { Text = row.Title, FontSize = 12, Foreground = LightBrush(), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = row.Detail, FontSize = 10, Foreground = MutedBrush(), TextWrapping = TextWrapping.Wrap });
        dock.Children.Add(text);

        card.Child = dock;

        card.MouseLeftButtonUp += (_, _) =>
        {
            wikiSelected = row.Id;
            PaintWikiBook();
        };

        return card;
    }

    /// <summary>
    /// Returns no rows without a session. Otherwise it builds rows for the tab key in wikiKind,
    /// matched against the trimmed search text.
    /// </summary>
    private async Task<List<WikiBookRow>> WikiRowsAsync()
    {
        EncyclopediaSession? session = wikiSession;

        if (session == null)
        {
            return new List<WikiBookRow>();
        }

        string query = WikiSearchBox.Text.Trim();
        string kind = wikiKind;

        // An empty query matches everything. Otherwise it is a case-insensitive substring test on
        // the text or the key, and a null value counts as no match. The category clauses below
        // make a search for the tab label or its key word (for example "mon", which is inside
        // "monster") list the whole category.
        bool WikiMatch(string? text, string? key) =>
            query.Length == 0
            || (text?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
            || (key?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

        switch (kind)
        {
            // Covers the monster tab and any tab key not listed below. A look type of 0 or less
            // becomes null, so no creature sprite is requested.
            default:
            {
                return session.Index.Monsters
                    .Where(monster => WikiMatch(monster.Name, monster.Id.ToString()) || WikiMatch(monster.Race, "") || WikiMatch(UiText.T("Bestie"), "monster"))
                    .Select(monster => new WikiBookRow("monster:" + monster.Id, monster.Name, $"{monster.Hp:N0} HP · {monster.Exp:N0} exp · {monster.SpawnCount} spawnów", null, monster.LookType > 0 ? monster.LookType : null))
                    .ToList();
            }
            case "tab-items":
            {
                // When the index reports item pages, pages 1 through ItemPages are fetched one
                // after another and all are collected before filtering. Otherwise the loot items
                // in the index are used.
                if (session.Index.ItemPages > 0)
                {
                    List<EncyclopediaItemRow> items = new();

                    for (int page = 1; page <= session.Index.ItemPages; page++)
                    {
                        EncyclopediaItemPage itemPage = await session.ItemPageAsync(page, closing.Token);
                        items.AddRange(itemPage.Items);
                    }

                    return items
                        .Where(item => WikiMatch(item.Name, item.ServerId.ToString()) || WikiMatch(UiText.T("Przedmioty"), "item"))
                        .Select(item => new WikiBookRow("item:" + item.ServerId, item.Name, $"{UiText.T("Sprite")} {item.ClientId} · server {item.ServerId}", item.ClientId, null))
                        .ToList();
                }

                return session.Index.LootItems
                    .Where(item => WikiMatch(item.Name, item.ItemId.ToString()) || WikiMatch(UiText.T("Przedmioty"), "item"))
                    .Select(item => new WikiBookRow("item:" + item.ItemId, item.Name, $"server {item.ItemId} · chance {item.ChancePercent:0.##}% · {item.MonsterIds.Distinct().Count()} potworów", item.ClientId == 0 ? null : item.ClientId, null))
                    .ToList();
            }
            case "tab-tasks":
            {
                return session.Index.Tasks
                    .Where(task => WikiMatch(task.Name, task.Id.ToString()) || WikiMatch(UiText.T("Taski"), "task"))
                    .Select(task => new WikiBookRow("task:" + task.Id, task.Name, $"Task #{task.Id} · {task.MonsterIds.Count} potworów", null, null))
                    .ToList();
            }
            case "tab-quests":
            {
                // The quest id prefers af_id and falls back to the name.
                return await SystemRowsAsync("quests", "quests", element => new WikiBookRow("quest:" + (Text(element, "af_id") ?? Named(element, "name")), Named(element, "name"), $"NPC {element.GetProperty("npc").GetString()} · {(element.GetProperty("approved").GetBoolean() ? "approved" : "draft")}", null, null));
            }
            case "tab-achievements":
            {
                return await SystemRowsAsync("achievements", "achievements", element => new WikiBookRow("ach:" + Text(element, "id"), Named(element, "name"), $"{Named(element, "title")} · {Named(element, "category")} · +{Int(element, "maxHp") ?? 0} HP · +{Int(element, "maxMana") ?? 0} MP", null, null));
            }
            case "tab-talents":
            {
                return await TalentRowsAsync(WikiMatch);
            }
            case "tab-echo":
            {
                return await EchoRowsAsync(WikiMatch);
            }
            case "tab-forge":
            {
                return await ForgeRowsAsync(WikiMatch);
            }
        }
    }

    /// <summary>
    /// Returns no rows when there is no session or when the index does not flag the system; a
    /// missing flag reads as false. The named property must be a JSON array, and rows that map to
    /// null are dropped.
    /// </summary>
    private async Task<List<WikiBookRow>> SystemRowsAsync(string system, string array, Func<JsonElement, WikiBookRow?> map)
    {
        if (wikiSession == null || !wikiSession.Index.Systems.GetValueOrDefault(system))
        {
            return new List<WikiBookRow>();
        }

        using JsonDocument document = await wikiSession.SystemAsync(system, closing.Token);

        if (!document.RootElement.TryGetProperty(array, out JsonElement element) || element.ValueKind != JsonValueKind.Array)
        {
            return new List<WikiBookRow>();
        }

        // ToList runs the mapping before the using declaration disposes the document, which the
        // mapped elements depend on.
        return element.EnumerateArray().Select(map).Where(row => row != null).Cast<WikiBookRow>().ToList();
    }

    /// <summary>
    /// When the system is present, the overview row comes first and is not filtered by the search.
    /// Exchange entries match on key or localized description, and zones match on localized name or
    /// id.
    /// </summary>
    private async Task<List<WikiBookRow>> EchoRowsAsync(Func<string, string, bool> match)
    {
        if (wikiSession == null || !wikiSession.Index.Systems.GetValueOrDefault("echoRaids"))
        {
            return new List<WikiBookRow>();
        }

        using JsonDocument document = await wikiSession.SystemAsync("echoRaids", closing.Token);

        List<WikiBookRow> rows =
        [
            new WikiBookRow("echo:overview", UiText.T("Echo Raids"), $"opcode {Int(document.RootElement, "opcode")?.ToString() ?? "—"}", null, null)
        ];

        if (document.RootElement.TryGetProperty("exchange", out JsonElement exchange) && exchange.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement value in exchange.EnumerateArray())
            {
                string key = Text(value, "key") ?? "";
                string printed = value.TryGetProperty("desc", out JsonElement desc) ? EncyclopediaReader.Localized(desc, UiText.Language) : "";

                if (match(key, key) || match(printed, key))
                {
                    rows.Add(new WikiBookRow("echo:" + key, key, printed, null, null));
                }
            }
        }

        if (document.RootElement.TryGetProperty("zones", out JsonElement zones))
        {
            foreach (JsonElement zone in zones.EnumerateArray())
            {
                string zoneKey = Text(zone, "id") ?? "";
                // A zone without a name is listed under its id.
                string name = zone.TryGetProperty("name", out JsonElement prop) ? EncyclopediaReader.Localized(prop, UiText.Language) : zoneKey;

                if (match(name, zoneKey))
                {
                    rows.Add(new WikiBookRow("echo-zone:" + zoneKey, name, Text(zone, "id") ?? "", null, null));
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Merges two optional systems. Rarity gives a header row plus one row per matching level, and
    /// sets gives one row per matching set. Each document lives only inside its own block.
    /// </summary>
    private async Task<List<WikiBookRow>> ForgeRowsAsync(Func<string, string, bool> match)
    {
        List<WikiBookRow> rows = new();

        if (wikiSession == null)
        {
            return rows;
        }

        if (wikiSession.Index.Systems.GetValueOrDefault("rarity"))
        {
            using JsonDocument document = await wikiSession.SystemAsync("rarity", closing.Token);
            rows.Add(new WikiBookRow("forge:rarity", UiText.T("Rzadkość setów Dalsavik"), "max " + (Int(document.RootElement, "maxLevel")?.ToString() ?? "—"), null, null));

            if (document.RootElement.TryGetProperty("levels", out JsonElement prop) && prop.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty level in prop.EnumerateObject())
                {
                    // The level title prefers "pl", then "title", then the property name itself.
                    // The percent defaults to 0 when it is absent.
                    string title = Text(level.Value, "pl") ?? Text(level.Value, "title") ?? level.Name;

                    if (match(title, level.Name))
                    {
                        rows.Add(new WikiBookRow("forge:level:" + level.Name, title, "+" + (Int(level.Value, "percent")?.ToString() ?? "0") + "%", null, null));
                    }
                }
            }
        }

        if (wikiSession.Index.Systems.GetValueOrDefault("sets"))
        {
            using JsonDocument document = await wikiSession.SystemAsync("sets", closing.Token);

            if (document.RootElement.TryGetProperty("sets", out JsonElement sets))
            {
                foreach (JsonElement set in sets.EnumerateArray())
                {
                    string key = Text(set, "key") ?? "";
                    string name = Named(set, "name");

                    if (match(name, key))
                    {
                        rows.Add(new WikiBookRow("forge:set:" + key, name, "lvl " + (Int(set, "level")?.ToString() ?? "—"), null, null));
                    }
                }
            }
        }

        return rows;
    }

    /// <summary>
    /// Clears the panel and picks a branch by the selection prefix. The slices strip the prefix, so
    /// "monster:17" becomes "17" (8 characters) and "item:42" becomes 42 (5 characters).
    /// </summary>
    private async Task PaintWikiDetailAsync()
    {
        // One paint at a time: a later pick waits, so two paints never fill the panel together.
        await wikiDetailGate.WaitAsync();
        try
        {
            WikiDetail.Children.Clear();

            if (wikiSession == null || wikiSelected == null)
            {
                WikiDetail.Children.Add(Muted(UiText.T("Wybierz wpis z listy po lewej")));
                return;
            }

            // The id is copied to a local so that the awaited branches keep working on the entry
            // they began with.
            string selected = wikiSelected;

            if (selected.StartsWith("monster:", StringComparison.Ordinal))
            {
                using JsonDocument monster = await wikiSession.MonsterAsync(selected[8..], closing.Token);
                FillMonsterDetail(monster.RootElement);
                return;
            }

            // An item id that does not parse as an integer falls through to the checks below
            // instead of failing.
            if (selected.StartsWith("item:", StringComparison.Ordinal) && int.TryParse(selected[5..], out int itemId))
            {
                await FillItemDetailAsync(itemId);
                return;
            }

            if (selected.StartsWith("task:", StringComparison.Ordinal))
            {
                await FillTaskDetailAsync(selected[5..]);
                return;
            }

            // Other ids are painted only on the five system tabs; any other tab leaves the panel
            // empty.
            if (wikiKind is "tab-quests" or "tab-achievements" or "tab-talents" or "tab-echo" or "tab-forge")
            {
                await FillSystemDetailAsync(selected);
            }
        }
        finally
        {
            wikiDetailGate.Release();
        }
    }

    private void FillMonsterDetail(JsonElement monster)
    {
        // The look type is read first so the 64-pixel sprite box can sit above the title. A value
        // of 0 or less means no creature sprite.
        int lookType = 0;

        if (monster.TryGetProperty("look", out JsonElement lookElement) && lookElement.ValueKind == JsonValueKind.Object)
        {
            lookType = Int(lookElement, "type") ?? 0;
        }

        WikiDetail.Children.Add(WikiSpriteBox(null, lookType > 0 ? lookType : null, 64));

        AddTitle(Text(monster, "name") ?? "");
        AddLine(UiText.T("HP") + ": " + (Int(monster, "hp")?.ToString("N0") ?? "—") + " · " + UiText.T("Exp") + ": " + (Int(monster, "exp")?.ToString("N0") ?? "—") + " · " + UiText.T("Szybkość") + ": " + (Int(monster, "speed")?.ToString() ?? "—"));

        if (monster.TryGetProperty("look", out JsonElement look) && look.ValueKind == JsonValueKind.Object)
        {
            // Notes a missing sprite when the look type is not positive, when the sprite set lacks
            // that creature, or when there is no sprite set at all (the null-conditional gives
            // null, which is not true).
            AddLine("look.type " + (Int(look, "type")?.ToString() ?? "—") + " · corpse " + (Int(look, "corpse")?.ToString() ?? "—") + (lookType <= 0 || wikiSprites?.HasCreature(lookType) != true ? " · " + UiText.T("brak sprite w dat") : ""));
        }

        if (monster.TryGetProperty("elements", out JsonElement elements) && elements.ValueKind == JsonValueKind.Object)
        {
            // Integer values print as numbers and anything else prints as its raw JSON text, for
            // example "fire -10".
            string[] values = elements.EnumerateObject().Select(p => p.Name + " " + (p.Value.TryGetInt32(out int v) ? v.ToString() : p.Value.ToString())).ToArray();

            if (values.Length > 0)
            {
                AddLine(UiText.T("Odporności / wrażliwości") + ": " + string.Join(", ", values) + "  (" + UiText.T("ujemne = wrażliwość") + ")");
            }
        }

        if (monster.TryGetProperty("immune", out JsonElement immune) && immune.ValueKind == JsonValueKind.Array)
        {
            AddLine(UiText.T("Immunitety") + ": " + string.Join(", ", immune.EnumerateArray().Select(v => v.GetString())));
        }

        if (monster.TryGetProperty("attacks", out JsonElement attacks) && attacks.ValueKind == JsonValueKind.Array)
        {
            AddBlock(UiText.T("Ataki"), attacks.EnumerateArray().Select(AttackLine));
        }

        if (monster.TryGetProperty("defenses", out JsonElement defense) && defense.ValueKind == JsonValueKind.Object)
        {
            AddLine(UiText.T("Obrona") + ": armor " + (Int(defense, "armor")?.ToString() ?? "—") + " · defense " + (Int(defense, "defense")?.ToString() ?? "—"));
        }

        if (monster.TryGetProperty("flags", out JsonElement flags) && flags.ValueKind == JsonValueKind.Object)
        {
            AddLine("flagi: " + string.Join(", ", flags.EnumerateObject().Select(p => p.Name + "=" + p.Value)));
        }

        if (monster.TryGetProperty("voices", out JsonElement voices) && voices.TryGetProperty("lines", out JsonElement lines))
        {
            AddLine(UiText.T("Głosy") + ": " + string.Join(" / ", lines.EnumerateArray().Select(v => Text(v, "sentence") ?? "")));
        }

        if (monster.TryGetProperty("loot", out JsonElement loot) && loot.ValueKind == JsonValueKind.Array)
        {
            AddLootRows(loot);
        }

        if (monster.TryGetProperty("locations", out JsonElement locations) && locations.ValueKind == JsonValueKind.Array)
        {
            // Lists at most 12 places. Coordinates come from the first point when that point is an
            // array, so [[100,200,7]] adds "  100, 200, 7".
            AddBlock(UiText.T("Miejsca"), locations.EnumerateArray().Take(12).Select(loc => Text(loc, "name") + (loc.TryGetProperty("points", out JsonElement p) && p.GetArrayLength() > 0 && p[0].ValueKind == JsonValueKind.Array ? "  " + p[0][0] + ", " + p[0][1] + ", " + p[0][2] : "")));
        }

        if (monster.TryGetProperty("taskIds", out JsonElement tasks) && tasks.GetArrayLength() > 0)
        {
            AddLine("taski: " + string.Join(", ", tasks.EnumerateArray().Select(v => v.ToString())));
        }
    }
}
