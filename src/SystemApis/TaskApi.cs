/*
 * Thin wrappers that expose a Task through the ITaskApi interfaces. Wait returns false if the task
 * is still running when the timeout ends, and Result blocks until the task finishes.
 */
using System.Threading.Tasks;

namespace ObsaDex.KeyValidation.SystemApis
{
	public class TaskApi<T> : ITaskApi<T>
	{
		readonly Task<T> _task;

		public TaskApi (Task<T> task)
		{
			_task = task;
		}

		public bool Wait (int timeout)
		{
			return _task.Wait (timeout);
		}

		public T Result
		{
			get { return _task.Result; }
		}
	}

	public class TaskApi : ITaskApi
	{
		readonly Task _task;

		public TaskApi (Task task)
		{
			_task = task;
		}

		public bool Wait (int timeout)
		{
			return _task.Wait (timeout);
		}
	}
}
