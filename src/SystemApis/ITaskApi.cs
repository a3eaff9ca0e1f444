/*
 * Wrappers mirroring Task.Wait with a millisecond timeout; the generic form also exposes the
 * result.
 */
namespace ObsaDex.KeyValidation.SystemApis
{
    public interface ITaskApi
    {
        bool Wait(int timeout);
    }

    public interface ITaskApi<out T>
    {
        bool Wait(int timeout);

        T Result { get; }
    }
}
