/*
 * Builds a lookup from server item ids to client item ids by walking the node tree of an items.otb
 * file. Load strips the node markers and escapes into a flat byte buffer per node, and hands each
 * item-level node to Read, which fills the dictionary that ClientId later queries.
 */
using System.Buffers.Binary;

namespace TelleMex.Core;

/// <summary>Mapa ID serwera → ID klienta z items.otb (drzewo węzłów 0xFE…0xFF, 0xFD to escape).</summary>
public sealed class ItemOtbMap
{
    readonly Dictionary<int, int> clientIds = new();

    /// <summary>Pierwszy items.otb: w samym korzeniu albo w data/items (układ TFS).</summary>
    public static string? FindFile(string?[] roots) =>
        roots.Where(root => !string.IsNullOrEmpty(root))
            .SelectMany(root => new[] { Path.Combine(root!, "items.otb"), Path.Combine(root!, "data", "items", "items.otb") })
            .FirstOrDefault(File.Exists);

    public static ItemOtbMap Load(string file)
    {
        var map = new ItemOtbMap();
        var bytes = File.ReadAllBytes(file);
        var node = new List<byte>();
        var depth = 0;
        // Starting at 4 skips the file's leading four bytes before the first node marker.
        for (var i = 4; i < bytes.Length; i++)
        {
            switch (bytes[i])
            {
                // The buffer is cleared at each start marker, so it only ever holds the bytes
                // written since the last marker.
                case 0xFE: depth++; node.Clear(); break;
                case 0xFF:
                    // Depth 1 is the root node, so depth 2 is where item nodes sit.
                    if (depth == 2) map.Read(node.ToArray());
                    depth--;
                    node.Clear();
                    break;
                // The escape byte itself is dropped and the following byte is stored as data even
                // if it equals a marker value.
                case 0xFD: node.Add(bytes[++i]); break;
                default: node.Add(bytes[i]); break;
            }
        }
        return map;
    }

    /// <summary>Węzeł przedmiotu: grupa, flagi, potem atrybuty (typ, długość, dane); 0x10 to ID serwera, 0x11 ID klienta.</summary>
    void Read(byte[] node)
    {
        int server = 0, client = 0;
        // Position 5 skips the group byte and the four flag bytes; each attribute then takes a
        // type byte, a two-byte little-endian length and its data.
        for (var position = 5; position + 3 <= node.Length;)
        {
            var type = node[position];
            var length = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(position + 1));
            position += 3;
            if (type == 0x10) server = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(position));
            if (type == 0x11) client = BinaryPrimitives.ReadUInt16LittleEndian(node.AsSpan(position));
            position += length;
        }
        // Nodes lacking either id are skipped, and a repeated server id keeps the client id from
        // the last node read.
        if (server > 0 && client > 0) clientIds[server] = client;
    }

    public int? ClientId(int serverId) => clientIds.TryGetValue(serverId, out var client) ? client : null;
}
