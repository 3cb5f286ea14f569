/*
 * Loads an online encyclopedia from the portal's static data, where a current.json file names a
 * versioned folder. It fills the in-memory monster, task and item lists, fetches each monster's
 * spawn places on demand, and renders task and talent details from the wiki session's system
 * documents. All downloads use the closing token. The atlas lists, the atlasSpots cache and the
 * wikiTicket counter are shared with the painting code, and PaintWiki is called after each state
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow
{
    /// <summary>
    /// Writes the task's name, id and monster ids from the session index. Only when the index marks
    /// the "tasks" system as present does it load that document and add global settings, daily and
    /// weekly limits, and tier lines; missing properties print as a dash.
    /// </summary>
    async System.Threading.Tasks.Task FillTaskDetailAsync(string id)
    {
        var row = wikiSession?.Index.Tasks.FirstOrDefault(item => item.Id == id);
        if (row == null)
        {
            WikiDetail.Children.Add(Muted(UiText.T("Brak taska")));
            return;
        }
        AddTitle(row.Name);
        AddLine($"id {row.Id}");
        AddLine($"{UiText.T("Potwory")}: {string.Join(", ", row.MonsterIds)}");
        // Comparing with true treats a null session, a missing key and a false flag all as absent.
        if (wikiSession?.Index.Systems.GetValueOrDefault("tasks") != true)
        {
            return;
        }
        // The document is disposed when the method returns, so every JsonElement read has to
        // happen before then.
        using var tasks = await wikiSession.SystemAsync("tasks", closing.Token);
        AddLine($"opcode {Int(tasks.RootElement, "opcode")?.ToString() ?? "—"} · expRate {(tasks.RootElement.TryGetProperty("expRate", out var rate) ? rate.ToString() : "—")} · resetHour {Int(tasks.RootElement, "resetHour")?.ToString() ?? "—"}");
        if (tasks.RootElement.TryGetProperty("daily", out var daily))
        {
            AddLine($"daily: slots {Int(daily, "slots")} · rewardFactor {(daily.TryGetProperty("rewardFactor", out var factor) ? factor.ToString() : "—")}");
        }
        if (tasks.RootElement.TryGetProperty("weekly", out var weekly))
        {
            AddLine($"weekly: slots {Int(weekly, "slots")} · rewardFactor {(weekly.TryGetProperty("rewardFactor", out var factor) ? factor.ToString() : "—")}");
        }
        if (tasks.RootElement.TryGetProperty("tiers", out var tiers))
        {
            AddBlock(UiText.T("Progi"), tiers.EnumerateArray().Select(tier =>
                $"{Text(tier, "name")}  lvl {Int(tier, "level")} · kills {Int(tier, "kills")} · gold/kill {Int(tier, "goldPerKill")}"));
        }
        AddLine(UiText.T("Nagroda liczona z configu serwera, nie z live dropu."));
    }

    /// <summary>
    /// The first successful call downloads and fills the lists, and later calls only repaint. A
    /// failure sets encyclopediaSettled but leaves encyclopediaLoaded false, so the next call
    /// downloads again.
    /// </summary>
    async System.Threading.Tasks.Task LoadEncyclopediaAsync()
    {
        if (encyclopediaLoaded)
        {
            PaintWiki();
            return;
        }
        MapWikiStatus.Text = "Wczytywanie encyklopedii…";
        try
        {
            var portal = new Uri(new Uri(config.PortalUrl).GetLeftPart(UriPartial.Authority));
            using var current = JsonDocument.Parse(await FeedHttp.GetStringAsync(new Uri(portal, "/static/encyclopedia/data/current.json"), closing.Token));
            var version = current.RootElement.GetProperty("version").GetString() ?? "";
            // Any version whose length is not exactly 20 characters is rejected before it is used
            // as a path segment, and the catch below handles it.
            if (version.Length != 20)
            {
                throw new InvalidDataException("Zła wersja encyklopedii");
            }
            using var index = JsonDocument.Parse(await FeedHttp.GetStringAsync(new Uri(portal, $"/static/encyclopedia/data/{version}/index.json"), closing.Token));
            // The lists are cleared only after both files have parsed. A bad entry later still
            // leaves them partly filled while encyclopediaLoaded stays false.
            atlasMonsters.Clear();
            atlasTasks.Clear();
            atlasItems.Clear();
            foreach (var monster in index.RootElement.GetProperty("monsters").EnumerateArray())
            {
                atlasMonsters.Add(new AtlasMonster(
                    monster.GetProperty("id").GetString() ?? "",
                    monster.GetProperty("name").GetString() ?? "",
                    monster.GetProperty("hp").GetInt32(),
                    monster.GetProperty("exp").GetInt32(),
                    monster.GetProperty("spawnCount").GetInt32()));
            }
            // Monsters are ordered by display name using the current culture's rules.
            atlasMonsters.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            foreach (var task in index.RootElement.GetProperty("tasks").EnumerateArray())
            {
                // Empty monster ids are dropped from task links, while the item lists below keep
                // them.
                atlasTasks.Add(new AtlasTask(
                    task.GetProperty("id").GetString() ?? "",
                    task.GetProperty("name").GetString() ?? "",
                    task.GetProperty("monsterIds").EnumerateArray()
                        .Select(item => item.GetString() ?? "")
                        .Where(monsterId => monsterId.Length > 0)
                        .ToArray()));
            }
            foreach (var item in index.RootElement.GetProperty("items").EnumerateArray())
            {
                // ToString accepts both numeric and string ids: a number 42 gives "42", and a
                // string gives its text without quotes.
                atlasItems.Add(new AtlasItem(
                    item.GetProperty("id").ToString(),
                    item.GetProperty("name").GetString() ?? "",
                    item.TryGetProperty("monsterIds", out var monsterIds)
                        ? monsterIds.EnumerateArray().Select(entry => entry.GetString() ?? "").ToArray()
                        : Array.Empty<string>()));
            }
            encyclopediaLoaded = true;
            encyclopediaSettled = true;
            PaintWiki();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation from closing propagates to the caller. Any other error is logged and
            // shown as a status message.
            Log(error);
            encyclopediaSettled = true;
            MapWikiStatus.Text = "Encyklopedia niedostępna";
        }
    }

    /// <summary>
    /// Builds one row per talent node across all vocations and trees, skipping vocations without
    /// trees and trees without nodes. A match on the vocation name or id includes every node of
    /// that vocation.
    /// </summary>
    async System.Threading.Tasks.Task<List<WikiBookRow>> TalentRowsAsync(Func<string, string, bool> match)
    {
        if (wikiSession?.Index.Systems.GetValueOrDefault("talents") != true)
        {
            return [];
        }
        using var data = await wikiSession.SystemAsync("talents", closing.Token);
        var book = new List<WikiBookRow>();
        if (data.RootElement.TryGetProperty("vocations", out var vocations))
        {
            foreach (var vocation in vocations.EnumerateArray())
            {
                var vocationId = Text(vocation, "id") ?? "";
                var vocationName = VocationName(data.RootElement, vocationId);
                if (!vocation.TryGetProperty("trees", out var trees))
                {
                    continue;
                }
                foreach (var tree in trees.EnumerateArray())
                {
                    if (!tree.TryGetProperty("nodes", out var nodes))
                    {
                        continue;
                    }
                    foreach (var node in nodes.EnumerateArray())
                    {
                        // The vocation prefix keeps node ids that repeat across vocations
                        // distinct, so vocation "knight" and node "t1" give "knight:t1".
                        var globalId = $"{vocationId}:{Text(node, "id")}";
                        var name = Text(node, "name") ?? Text(node, "id") ?? globalId;
                        if (match(name, globalId) || match(vocationName, vocationId))
                        {
                            // The row key gets a "talent:" prefix, and the subtitle falls back
                            // from the tree's role to its id to an empty string.
                            book.Add(new WikiBookRow($"talent:{globalId}", $"{vocationName} · {name}", Text(tree, "role") ?? Text(tree, "id") ?? "", null, null));
                        }
                    }
                }
            }
        }
        return book;
    }

    /// <summary>
    /// Clears the task and spot selection and repaints at once. If the monster's places are not
    /// cached yet, it downloads them and then optionally jumps to the first one.
    /// </summary>
    async System.Threading.Tasks.Task SelectMonsterAsync(string id, bool jump)
    {
        // Each call takes a new ticket, and a mismatch after an await means a newer selection has
        // started. For example, if A gets ticket 1 and B gets ticket 2 before A's download ends, A
        // returns without caching or repainting.
        var ticket = ++wikiTicket;
        selectedMonster = id;
        selectedTask = null;
        selectedSpot = null;
        PaintWiki();
        if (!atlasSpots.ContainsKey(id))
        {
            try
            {
                var portal = new Uri(new Uri(config.PortalUrl).GetLeftPart(UriPartial.Authority));
                using var current = JsonDocument.Parse(await FeedHttp.GetStringAsync(new Uri(portal, "/static/encyclopedia/data/current.json"), closing.Token));
                var version = current.RootElement.GetProperty("version").GetString() ?? "";
                var text = await FeedHttp.GetStringAsync(
                    new Uri(portal, $"/static/encyclopedia/data/{version}/monsters/{Uri.EscapeDataString(id)}.json"),
                    closing.Token);
                if (ticket != wikiTicket)
                {
                    return;
                }
                using var document = JsonDocument.Parse(text);
                var spots = new List<AtlasSpot>();
                if (document.RootElement.TryGetProperty("locations", out var locations))
                {
                    foreach (var location in locations.EnumerateArray())
                    {
                        // Locations without points are skipped, and only the first point of each
                        // one is kept.
                        if (!location.TryGetProperty("points", out var points) || points.GetArrayLength() == 0)
                        {
                            continue;
                        }
                        var point = points[0];
                        // Each point is read as an [x, y, z] array of integers.
                        spots.Add(new AtlasSpot(location.GetProperty("name").GetString() ?? "Miejsce", point[0].GetInt32(), point[1].GetInt32(), point[2].GetInt32()));
                    }
                }
                // An empty list is cached as well, so a monster with no places is not fetched
                // again.
                atlasSpots[id] = spots;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Log(error);
                // The error message is shown only if this selection is still the current one.
                if (ticket == wikiTicket)
                {
                    MapWikiStatus.Text = "Nie udało się wczytać miejsc";
                }
                return;
            }
        }
        if (ticket != wikiTicket)
        {
            return;
        }
        // The selected-spot key takes the form "x:y:z", built from the first cached place.
        if (jump && atlasSpots.TryGetValue(id, out var found) && found.Count > 0)
        {
            selectedSpot = $"{found[0].X}:{found[0].Y}:{found[0].Z}";
            Jump(found[0].X, found[0].Y, found[0].Z);
        }
        PaintWiki();
    }
}
