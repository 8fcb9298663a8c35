/*
 * Exception that IsLiveUpdateSuccessfull throws when the recorded target version differs from the
 * running version.
 */
namespace lorviNia.LiveUpdate;

public class LiveUpdateFailedException : Exception
{
    public LiveUpdateFailedException()
    {
    }

    public LiveUpdateFailedException(string? message)
        : base(message)
    {
    }

    public LiveUpdateFailedException(string? message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
