/*
 * Starts a function or an action as a task and hands back the matching ITaskApi wrapper.
 */
using System;


namespace ObsaDex.KeyValidation.SystemApis
{
    public interface ITaskFactoryApi<T>
    {
        ITaskApi<T> StartNew(Func<T> methodToCall);
        ITaskApi StartNew(Action methodToCall);
    }
}
