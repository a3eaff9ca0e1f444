/*
 * Abstraction over pausing the current thread for a given number of milliseconds.
 */
namespace ObsaDex.KeyValidation.SystemApis
{
    public interface IThreadApi
    {
        void Sleep(int sleepTimeInMilliSeconds);
    }
}
