/*
 * Exception carrying a StarterError. Its base message is the error's untranslated Message, while
 * Title and UserMessage are passed through StarterText.T.
 */
using TelleMex.Core;

namespace TelleMex.App.Starter;

public sealed class StarterStageException : Exception
{
    public StarterStageException(StarterError error, Exception? inner) : base(error.Message, inner)
    {
        Error = error;
    }

    public StarterError Error { get; }
    public string Code => Error.Code;
    public string Title => StarterText.T(Error.Title);
    public string UserMessage => StarterText.T(Error.Message);
    public bool CanContinue => Error.CanContinue;
}
