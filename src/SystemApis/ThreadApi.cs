/*
 * Passes the delay straight to Thread.Sleep, which blocks the calling thread.
 */
using System.Threading;

namespace ObsaDex.KeyValidation.SystemApis
{
    public class ThreadApi : IThreadApi
    {
        public void Sleep(int sleepTimeInMilliSeconds)
        {
            Thread.Sleep(sleepTimeInMilliSeconds);
        }
    }
}
