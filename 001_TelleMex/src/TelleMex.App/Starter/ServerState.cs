/*
 * Names three server states: Checking, Online and Offline.
 */
namespace TelleMex.App.Starter
{
    public enum ServerState { Checking, Online, Offline }
}
