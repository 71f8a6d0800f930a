/*
 * The one exception DesktopLogin throws for a failed sign-in or backend request. Failure says
 * what went wrong, for the caller to branch on; Message is a sentence shown to the player as it is.
 */
namespace Game.Net;

/// <summary>A sign-in or backend request that failed, with why and the words to show for it.</summary>
public sealed class OnlineLoginException : Exception
{
    public OnlineLoginException(OnlineLoginFailure failure, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public OnlineLoginFailure Failure { get; }
}
