/*
 * Parses the JSON text of an encyclopedia data set into typed records and builds relative file
 * paths into it. ParsePointer returns a schema and a version code. ParseIndex and ParseItemPage
 * read the index and one item catalogue page, passing each array entry to a private row parser.
 * The row parsers use small helpers that return null, false or empty rather than throwing when a
 * property is missing or has another kind. Inconsistent data raises InvalidDataException, and
 * malformed JSON raises JsonException from JsonDocument.Parse.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace TelleMex.Core;
public static class EncyclopediaReader
{
 /// <summary>
 /// All three patterns are anchored, so a version, monster id or system name that passes cannot
 /// contain a slash or dot when it is spliced into a path by the path builders below.
 /// </summary>
 static readonly Regex VersionCode=new(@"^[a-f0-9]{20}$",RegexOptions.CultureInvariant);
 static readonly Regex MonsterId=new(@"^[a-z0-9-]+$",RegexOptions.CultureInvariant);
 static readonly Regex SystemName=new(@"^[a-zA-Z]+$",RegexOptions.CultureInvariant);
 public static EncyclopediaPointer ParsePointer(string raw){using var document=JsonDocument.Parse(raw);var root=document.RootElement;
  // A missing schema defaults to the supported one, as does a number that does not fit an int32,
  // so only an explicit different number is rejected.
  int schema=root.TryGetProperty("schema",out var schemaElement)&&schemaElement.TryGetInt32(out var schemaValue)?schemaValue:EncyclopediaCatalog.Schema;
  // A missing version makes GetProperty throw KeyNotFoundException rather than
  // InvalidDataException, while a JSON null becomes empty and then fails the pattern.
  if(schema!=EncyclopediaCatalog.Schema)throw new InvalidDataException("Nieobsługiwany schemat encyklopedii");var version=root.GetProperty("version").GetString()??"";
  if(!VersionCode.IsMatch(version))throw new InvalidDataException("Zła wersja encyklopedii");return new(schema,version);}
 public static EncyclopediaIndex ParseIndex(string raw){using var document=JsonDocument.Parse(raw);var root=document.RootElement;var meta=root.TryGetProperty("meta",out var metaElement)?metaElement:default;
  string version=Text(meta,"version")??""; if(!VersionCode.IsMatch(version))throw new InvalidDataException("Zła wersja encyklopedii");
  // A missing, zero or negative pageSize is accepted and later replaced by ItemPageSize; any other
  // positive value must equal ItemPageSize.
  var catalogue=root.TryGetProperty("itemCatalog",out var catalogueElement)?catalogueElement:default; int? catalogueSize=Int(catalogue,"pageSize"); if(catalogueSize is > 0 and not EncyclopediaCatalog.ItemPageSize)throw new InvalidDataException("Katalog przedmiotów musi mieć 30 pozycji na stronę");
  // Each listed system keeps its key, and its flag is false only when its value is JSON null.
  var systems=new Dictionary<string,bool>(StringComparer.Ordinal); if(root.TryGetProperty("systems",out var systemElement)&&systemElement.ValueKind==JsonValueKind.Object)foreach(var system in systemElement.EnumerateObject())systems[system.Name]=system.Value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
  // MapCompatible is true unless meta holds a literal false, so a missing or non-boolean value
  // counts as compatible. The monsters, tasks and items properties, when present, must be arrays
  // or EnumerateArray throws.
  return new(){Version=version,Verified=Flag(meta,"verified"),MapCompatible=!meta.TryGetProperty("mapCompatible",out var m)||m.ValueKind!=JsonValueKind.False,ItemPageSize=catalogueSize is > 0 ? catalogueSize.Value : EncyclopediaCatalog.ItemPageSize,ItemPages=Int(catalogue,"pages")??0,ItemCount=Int(catalogue,"count")??0,
   Monsters=root.TryGetProperty("monsters",out var monsterElement)?monsterElement.EnumerateArray().Select(ParseMonsterRow).ToArray():[],
   Tasks=root.TryGetProperty("tasks",out var taskElement)?taskElement.EnumerateArray().Select(ParseTaskRow).ToArray():[],
   LootItems=root.TryGetProperty("items",out var itemElement)?itemElement.EnumerateArray().Select(ParseLootRow).ToArray():[],Systems=systems};}
 /// <summary>
 /// An expectedPages of zero or less skips the check that the page total matches.
 /// </summary>
 public static EncyclopediaItemPage ParseItemPage(string raw,int expectedPages=0){using var document=JsonDocument.Parse(raw);var root=document.RootElement;int page=Int(root,"page")??0,total=Int(root,"pages")??0,size=Int(root,"pageSize")??0;
  if(page<1)throw new InvalidDataException("Zły numer strony katalogu"); if(size!=EncyclopediaCatalog.ItemPageSize)throw new InvalidDataException("Katalog przedmiotów musi mieć 30 pozycji na stronę"); if(expectedPages>0&&total!=expectedPages)throw new InvalidDataException("Niezgodna liczba stron katalogu");
  // Every page before the last must be exactly full, while the last page, or any page with an
  // unknown total, may be short. For example, with 4 pages a page 3 holding 29 rows throws, but a
  // page 4 holding 29 rows passes. A missing count falls back to the row count of this page.
  var rows=root.TryGetProperty("items",out var element)?element.EnumerateArray().Select(ParseItemRow).ToArray():[];if(rows.Length>EncyclopediaCatalog.ItemPageSize)throw new InvalidDataException("Strona katalogu ma więcej niż 30 pozycji");if(total>0&&page<total&&rows.Length!=EncyclopediaCatalog.ItemPageSize)throw new InvalidDataException("Pełna strona katalogu musi mieć 30 pozycji");return new(page,total,size,Int(root,"count")??rows.Length,rows);}
 public static string SystemPath(string version,string name){if(!VersionCode.IsMatch(version)||!SystemName.IsMatch(name))throw new InvalidDataException("Zła ścieżka systemu encyklopedii");return $"{version}/systems/{name}.json";}
 public static string MonsterPath(string version,string id){if(!VersionCode.IsMatch(version)||!MonsterId.IsMatch(id))throw new InvalidDataException("Zła ścieżka potwora encyklopedii");return$"{version}/monsters/{id}.json";}
 public static string ItemPagePath(string version,int page){if(!VersionCode.IsMatch(version)||page<1)throw new InvalidDataException("Zła ścieżka strony katalogu");return$"{version}/items/pages/{page}.json";}
 /// <summary>
 /// A string is returned unchanged. An array is read by position, with index 1 used for "en" when
 /// it exists and index 0 otherwise, and non-string entries become empty; for example ["x","y"]
 /// gives "y" for "en" and "x" for any other language.
 /// </summary>
 public static string Localized(JsonElement value,string language){if(value.ValueKind==JsonValueKind.String)return value.GetString()??""; if(value.ValueKind==JsonValueKind.Array){var values=value.EnumerateArray().Select(item=>item.ValueKind==JsonValueKind.String?item.GetString()??"":"").ToArray();return values.Length==0?"":string.Equals(language,"en",StringComparison.OrdinalIgnoreCase)&&values.Length>1?values[1]:values[0];}
  // An object uses "en" only for English and otherwise falls back to "pl". Any other value,
  // including an object with neither key, falls through to ToString and returns its raw JSON text.
  if(value.ValueKind==JsonValueKind.Object){ if(string.Equals(language,"en",StringComparison.OrdinalIgnoreCase)&&value.TryGetProperty("en",out var en))return en.GetString()??""; if(value.TryGetProperty("pl",out var pl))return pl.GetString()??"";}return value.ToString();}
 /// <summary>
 /// Element values that are numbers too large or fractional for an int32 are dropped.
 /// </summary>
 static EncyclopediaMonsterRow ParseMonsterRow(JsonElement item){var elements=new Dictionary<string,int>(StringComparer.Ordinal);if(item.TryGetProperty("elements",out var source)&&source.ValueKind==JsonValueKind.Object)foreach(var property in source.EnumerateObject())if(property.Value.TryGetInt32(out var value))elements[property.Name]=value;
  int lookType=0; if(item.TryGetProperty("look",out var look)&&look.ValueKind==JsonValueKind.Object)lookType=Int(look,"type")??0;return new(Text(item,"id")??"",Text(item,"name")??"",Int(item,"hp")??0,Int(item,"exp")??0,Int(item,"speed")??0,Int(item,"spawnCount")??0,Int(item,"locationCount")??0,Strings(item,"immune"),elements,Flag(item,"hasSprite"),lookType,Text(item,"race")??"");}
 /// <summary>
 /// A numeric task id is kept as its JSON text, while a missing id makes GetProperty throw.
 /// </summary>
 static EncyclopediaTaskRow ParseTaskRow(JsonElement item)=>new(Text(item,"id")??item.GetProperty("id").ToString(),Text(item,"name")??"",Strings(item,"monsterIds"));
 /// <summary>
 /// The loot id is taken as raw text whatever its JSON kind, and a chance that is not a number
 /// becomes 0.
 /// </summary>
 static EncyclopediaLootItemRow ParseLootRow(JsonElement item)=>new(item.TryGetProperty("id",out var e)?e.ToString():"",Text(item,"name")??"",Strings(item,"monsterIds"),Int(item,"clientId"),Flag(item,"hasSprite"),item.TryGetProperty("chance",out var c)&&c.ValueKind==JsonValueKind.Number?c.GetDouble():0);
 static EncyclopediaItemRow ParseItemRow(JsonElement item)=>new(Int(item,"id")??0,Text(item,"name")??"",Text(item,"article")??"",Text(item,"description")??"",Int(item,"attack"),Int(item,"defense"),Int(item,"armor"),Int(item,"weight"),Text(item,"weaponType"),Text(item,"slotType"),Int(item,"clientId"),Flag(item,"hasSprite"),Strings(item,"monsterIds"));
 static string? Text(JsonElement item,string name)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var e)&&e.ValueKind==JsonValueKind.String?e.GetString():null;
 /// <summary>
 /// Returns null when the property is absent or JSON null, and also for numbers that are fractional
 /// or outside the int32 range.
 /// </summary>
 static int? Int(JsonElement item,string name){if(item.ValueKind!=JsonValueKind.Object||!item.TryGetProperty(name,out var e)||e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)return null;return e.TryGetInt32(out var value)?value:null;}
 /// <summary>
 /// Only a literal JSON true counts; a string such as "true" gives false.
 /// </summary>
 static bool Flag(JsonElement item,string name)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var e)&&e.ValueKind==JsonValueKind.True;
 /// <summary>
 /// Non-string entries are kept as their JSON text, and empty strings are dropped.
 /// </summary>
 static IReadOnlyList<string> Strings(JsonElement item,string name)=>item.ValueKind==JsonValueKind.Object&&item.TryGetProperty(name,out var e)&&e.ValueKind==JsonValueKind.Array?e.EnumerateArray().Select(entry=>entry.ValueKind==JsonValueKind.String?entry.GetString()??"":entry.ToString()).Where(text=>text.Length>0).ToArray():[];
}
