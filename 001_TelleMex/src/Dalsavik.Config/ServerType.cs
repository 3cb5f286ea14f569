/*
 * Lists the three kinds of server endpoint: update, game and build.
 */
namespace Dalsavik.Config
{
    public enum ServerType
    {
        Update,
        Game,
        Build
    }
}
