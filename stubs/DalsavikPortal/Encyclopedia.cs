// Stand-in of the Dalsavik portal, which can't be had: the encyclopedia's static data under /static/encyclopedia/data/
// (current.json, index.json, item pages, systems, monsters), built from encyclopedia.json, and a plain /mapa page
// with the elements the launcher's injected AtlasScript drives ([data-floor], input[data-layer], .vmap-stage, tiles, #x,y,z,zoom).
using System.Text.Json.Nodes;

namespace DalsavikPortal;

public static class Encyclopedia
{
    const string Data = "/static/encyclopedia/data/";

    public static void Map(WebApplication app, string file)
    {
        var data = JsonNode.Parse(File.ReadAllText(file))!;
        var version = (string)data["version"]!;
        var monsters = data["monsters"]!.AsArray().Select(m => m!).ToArray();
        var systems = data["systems"]!.AsObject();
        var items = data["items"]!.AsArray().Select(item =>
        {
            var row = item!.DeepClone();
            row["monsterIds"] = new JsonArray(Droppers(monsters, (int)row["id"]!).Select(id => (JsonNode?)id).ToArray());
            return row;
        }).ToArray();
        var pages = items.Chunk(30).ToArray();
        var loot = monsters.SelectMany(m => m["loot"]!.AsArray().Select(l => (Monster: (string)m["id"]!, Loot: l!)))
            .GroupBy(pair => (int)pair.Loot["itemId"]!)
            .Select(group => (JsonNode)new JsonObject
            {
                ["id"] = group.Key,
                ["name"] = (string)group.First().Loot["name"]!,
                ["monsterIds"] = new JsonArray(group.Select(pair => pair.Monster).Distinct().Select(id => (JsonNode?)id).ToArray()),
                ["clientId"] = (int?)group.First().Loot["clientId"],
                ["hasSprite"] = group.First().Loot["clientId"] is not null,
                ["chance"] = group.Max(pair => (double)pair.Loot["basePercent"]!),
            });
        var index = new JsonObject
        {
            ["meta"] = new JsonObject { ["version"] = version, ["verified"] = true, ["mapCompatible"] = true },
            ["itemCatalog"] = new JsonObject { ["pageSize"] = 30, ["pages"] = pages.Length, ["count"] = items.Length },
            ["systems"] = new JsonObject(systems.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)true))),
            ["monsters"] = new JsonArray(monsters.Select(m => (JsonNode?)new JsonObject
            {
                ["id"] = (string)m["id"]!,
                ["name"] = (string)m["name"]!,
                ["race"] = (string?)m["race"],
                ["hp"] = (int)m["hp"]!,
                ["exp"] = (int)m["exp"]!,
                ["speed"] = (int)m["speed"]!,
                ["spawnCount"] = m["locations"]!.AsArray().Sum(l => l!["points"]!.AsArray().Count),
                ["locationCount"] = m["locations"]!.AsArray().Count,
                ["immune"] = m["immune"]!.DeepClone(),
                ["elements"] = m["elements"]!.DeepClone(),
                ["hasSprite"] = true,
                ["look"] = new JsonObject { ["type"] = (int)m["look"]!["type"]! },
            }).ToArray()),
            ["tasks"] = data["tasks"]!.DeepClone(),
            ["items"] = new JsonArray(loot.ToArray()),
        };

        IResult Json(string v, JsonNode? node) =>
            v == version && node is not null ? Results.Content(node.ToJsonString(), "application/json") : Results.NotFound();

        app.MapGet(Data + "current.json", () => Results.Json(new { schema = 1, version }));
        app.MapGet(Data + "{v}/index.json", (string v) => Json(v, index));
        app.MapGet(Data + "{v}/items/pages/{page:int}.json", (string v, int page) => Json(v, page < 1 || page > pages.Length ? null : new JsonObject
        {
            ["page"] = page, ["pages"] = pages.Length, ["pageSize"] = 30, ["count"] = items.Length,
            ["items"] = new JsonArray(pages[page - 1].Select(row => row.DeepClone()).ToArray()),
        }));
        app.MapGet(Data + "{v}/systems/{name}.json", (string v, string name) => Json(v, systems[name]));
        app.MapGet(Data + "{v}/monsters/{id}.json", (string v, string id) => Json(v, monsters.FirstOrDefault(m => (string)m["id"]! == id)));
        app.MapGet("/mapa", () => Results.Content(MapPage(monsters), "text/html; charset=utf-8"));

        var release = Path.GetFullPath(Path.Combine(app.Environment.ContentRootPath, app.Configuration["ClientRelease"] ?? ""));
        if (Directory.Exists(release))
            WriteThings(release, monsters.Select(m => (int)m["look"]!["type"]!).ToArray(), items.Select(i => (int)i["clientId"]!).ToArray());
    }

    // Stand-in Tibia.dat/Tibia.spr (8.60) put into the client release before Releases.Map signs it, so the launcher's
    // wiki has sprites to draw: a disc for each monster look type (4 directions), a square for each item client id.
    static void WriteThings(string folder, int[] lookTypes, int[] clientIds)
    {
        var sprites = new List<byte[]>();
        ushort Sprite(int id, bool disc)
        {
            var body = new MemoryStream();
            var pending = 0;
            for (var y = 0; y < 32; y++)
            {
                var half = disc ? (int)Math.Sqrt(Math.Max(0, 144 - (y - 16) * (y - 16))) : Math.Abs(y - 16) < 11 ? 11 : 0;
                if (half == 0) { pending += 32; continue; }
                body.Write(BitConverter.GetBytes((ushort)(pending + 16 - half)));
                body.Write(BitConverter.GetBytes((ushort)(2 * half)));
                for (var i = 0; i < 2 * half; i++) body.Write([(byte)(id * 67), (byte)(id * 131), (byte)(id * 199)]);
                pending = 16 - half;
            }
            sprites.Add([255, 0, 255, .. BitConverter.GetBytes((ushort)body.Length), .. body.ToArray()]);
            return (ushort)sprites.Count;
        }
        using (var dat = new BinaryWriter(File.Create(Path.Combine(folder, "Tibia.dat"))))
        {
            dat.Write(0x4C2C7993u);
            dat.Write((ushort)Math.Max(100, clientIds.Max()));
            dat.Write((ushort)lookTypes.Max());
            dat.Write(0u);
            for (var id = 100; id <= clientIds.Max(); id++)
            {
                dat.Write([0xFF, 1, 1, 1, 1, 1, 1, 1]);
                dat.Write(clientIds.Contains(id) ? Sprite(id, false) : (ushort)0);
            }
            for (var id = 1; id <= lookTypes.Max(); id++)
            {
                dat.Write([0xFF, 1, 1, 1, 4, 1, 1, 1]);
                var sprite = lookTypes.Contains(id) ? Sprite(id, true) : (ushort)0;
                for (var direction = 0; direction < 4; direction++) dat.Write(sprite);
            }
        }
        using var spr = new BinaryWriter(File.Create(Path.Combine(folder, "Tibia.spr")));
        spr.Write(0x4C220594u);
        spr.Write((ushort)sprites.Count);
        var offset = 6 + 4 * sprites.Count;
        foreach (var sprite in sprites) { spr.Write(offset); offset += sprite.Length; }
        foreach (var sprite in sprites) spr.Write(sprite);
    }

    static IEnumerable<string> Droppers(JsonNode[] monsters, int itemId) =>
        monsters.Where(m => m["loot"]!.AsArray().Any(l => (int)l!["itemId"]! == itemId)).Select(m => (string)m["id"]!);

    // 16 floor buttons, 5 layer checkboxes (the launcher's mapLayers keys), a stage of 16 "tiles" drawn from the hash,
    // and the monster spots of the shown floor while the "monsters" layer is on.
    static string MapPage(JsonNode[] monsters)
    {
        var spots = new JsonArray(monsters.SelectMany(m => m["locations"]!.AsArray().SelectMany(l => l!["points"]!.AsArray()
            .Select(p => (JsonNode?)new JsonObject { ["name"] = (string)m["name"]!, ["x"] = (int)p![0]!, ["y"] = (int)p[1]!, ["z"] = (int)p[2]! }))).ToArray());
        var floors = string.Concat(Enumerable.Range(0, 16).Select(z => $"<button data-floor=\"{z}\">{z}</button>"));
        var layers = string.Concat(new[] { "monsters", "houses", "poi", "teleports", "names" }
            .Select(key => $"<label><input type=\"checkbox\" data-layer=\"{key}\"{(key == "names" ? "" : " checked")}> {key}</label>"));
        return $$"""
            <!doctype html>
            <html lang="pl"><head><meta charset="utf-8"><title>Mapa · Dalsavik (stand-in)</title>
            <style>
              body{font-family:Segoe UI,sans-serif;background:#0b1b29;color:#e6d0a1;margin:0}
              .vmap-stage{position:relative;height:480px;background:#03080e;overflow:hidden}
              .leaflet-container{display:grid;grid-template-columns:repeat(4,1fr);grid-template-rows:repeat(4,1fr);position:absolute;inset:0}
              .leaflet-tile{border:1px solid #1a4a5e;font-size:11px;padding:4px;color:#91aab7}
              #where{position:absolute;left:8px;bottom:8px;background:#0b1b29cc;padding:4px 8px}
              #spots{position:absolute;right:8px;top:8px;background:#0b1b29cc;padding:4px 8px;font-size:12px}
            </style></head>
            <body>
            <header class="launcher-header">Dalsavik · mapa (stand-in)</header>
            <div class="panel dalsavik-map-panel"><h1>Mapa świata</h1>
            <div id="dalsavik-map"><div class="vmap-ui">
              <div class="vmap-floor-list">{{floors}}</div>
              <div class="vmap-tools">{{layers}}</div>
              <div class="vmap-stage"><div class="leaflet-container" id="tiles"></div><div id="where"></div><div id="spots"></div></div>
            </div></div></div>
            <script>
            var spots = {{spots.ToJsonString()}};
            function read(){ var m = /^#(\d+),(\d+),(\d+)(?:,(-?\d+))?/.exec(location.hash || ''); return m ? {x:+m[1], y:+m[2], z:+m[3], zoom:m[4] != null ? +m[4] : 4} : null; }
            function show(h){ location.hash = '#' + h.x + ',' + h.y + ',' + h.z + ',' + h.zoom; }
            function layer(key){ return document.querySelector('input[data-layer="' + key + '"]').checked; }
            function draw(){
              var h = read(); if(!h) return show({x:1000, y:1000, z:7, zoom:4});
              var span = Math.max(4, Math.round(12 * Math.pow(2, 5 - h.zoom))), tiles = document.getElementById('tiles');
              tiles.innerHTML = '';
              for(var i = 0; i < 16; i++){
                var t = document.createElement('div');
                t.className = 'leaflet-tile leaflet-tile-loaded';
                t.style.background = 'hsl(' + (200 - h.z * 10) + ',35%,' + (8 + (i % 2) * 3) + '%)';
                t.textContent = (h.x + (i % 4 - 2) * span) + ', ' + (h.y + (Math.floor(i / 4) - 2) * span);
                tiles.appendChild(t);
              }
              document.querySelectorAll('[data-floor]').forEach(function(b){ b.disabled = +b.dataset.floor === h.z; });
              document.getElementById('where').textContent = h.x + ', ' + h.y + ', ' + h.z + ' · zoom ' + h.zoom + ' · ' +
                Array.prototype.filter.call(document.querySelectorAll('input[data-layer]'), function(c){ return c.checked; }).map(function(c){ return c.dataset.layer; }).join(', ');
              document.getElementById('spots').innerHTML = layer('monsters') ? spots.filter(function(s){ return s.z === h.z; })
                .map(function(s){ return s.name + ' ' + s.x + ', ' + s.y; }).join('<br>') : '';
            }
            document.querySelectorAll('[data-floor]').forEach(function(b){ b.onclick = function(){ var h = read(); show({x:h.x, y:h.y, z:+b.dataset.floor, zoom:h.zoom}); }; });
            document.querySelectorAll('input[data-layer]').forEach(function(c){ c.onchange = draw; });
            window.addEventListener('hashchange', draw);
            draw();
            </script>
            </body></html>
            """;
    }
}
