/*
 * Holds a featured post in Polish and English. Each accessor returns the Polish value only for
 * exactly "pl" and the English value for anything else.
 */
namespace TelleMex.App;

public sealed record FeaturedPost(
    string TagPl,
    string TagEn,
    string TitlePl,
    string TitleEn,
    string TextPl,
    string TextEn,
    string PortalPath)
{
    public string Tag(string language) => language == "pl" ? TagPl : TagEn;
    public string Title(string language) => language == "pl" ? TitlePl : TitleEn;
    public string Text(string language) => language == "pl" ? TextPl : TextEn;
}
