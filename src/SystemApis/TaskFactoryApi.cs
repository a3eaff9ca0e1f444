/*
 * Starts each delegate at once with Task.Factory.StartNew and returns the running task wrapped in
 * a TaskApi.
 */
using System;
using System.Threading.Tasks;

namespace ObsaDex.KeyValidation.SystemApis
{
	public class TaskFactoryApi<T> : ITaskFactoryApi<T>
	{
		public ITaskApi<T> StartNew (Func<T> methodToCall)
		{
			return new TaskApi<T> (Task.Factory.StartNew (methodToCall));
		}

		public ITaskApi StartNew (Action methodToCall)
		{
			return new TaskApi (Task.Factory.StartNew (methodToCall));
		}
	}
}
