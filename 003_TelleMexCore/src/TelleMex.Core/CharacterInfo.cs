using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelleMex.Core;

/// <summary>
/// A single character with its level, vocation and optional outfit/skill fields.
/// </summary>
public sealed record CharacterInfo(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("level")] int Level,
    [property: JsonPropertyName("vocation")] string Vocation,
    [property: JsonPropertyName("lookType")] int LookType = 0,
    [property: JsonPropertyName("head")] int Head = 0,
    [property: JsonPropertyName("body")] int Body = 0,
    [property: JsonPropertyName("legs")] int Legs = 0,
    [property: JsonPropertyName("feet")] int Feet = 0,
    [property: JsonPropertyName("addons")] int Addons = 0,
    [property: JsonPropertyName("mount")] int Mount = 0,
    [property: JsonPropertyName("outfitUrl")] string? OutfitUrl = null,
    [property: JsonPropertyName("magicLevel")] int MagicLevel = 0,
    [property: JsonPropertyName("skillFist")] int SkillFist = 0,
    [property: JsonPropertyName("skillClub")] int SkillClub = 0,
    [property: JsonPropertyName("skillSword")] int SkillSword = 0,
    [property: JsonPropertyName("skillAxe")] int SkillAxe = 0,
    [property: JsonPropertyName("skillDist")] int SkillDist = 0,
    [property: JsonPropertyName("skillShielding")] int SkillShielding = 0,
    [property: JsonPropertyName("skillFishing")] int SkillFishing = 0);
