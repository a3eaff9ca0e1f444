/*
 * Contract for running a delegate in the background, reporting its value through Done, an
 * exception through Error, and periodic StillWorkingUpdate events while it runs.
 */
using System;
using ObsaDex.KeyValidation.Validation;


namespace ObsaDex.KeyValidation.SystemApis
{
    public interface IBackgroundTask<T> where T : EventArgs
    {
        event EventHandler<T> Done;
        event EventHandler<EventArgs> StillWorkingUpdate;
        event EventHandler<ExceptionEventArgs> Error;

        void DoWorkWithStillWorkingUpdatesAndRetries(Func<T> methodToCall, int stillWorkingUpdateFrequencyInMilliseconds);
    }
}
