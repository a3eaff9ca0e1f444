/*
 * Runs a function on a background task and raises StillWorkingUpdate each time a wait of the given
 * length times out. It raises Done with the function's result, or Error when the function fails.
 * Failures arrive as AggregateException from waiting on the task. The Error handler decides
 * through ExceptionEventArgs.Retry whether the function runs again after a doubling back-off, and
 * still-working updates keep firing during that back-off. Task creation and sleeping are resolved
 * from the shared dependency container, and all events are raised on the background thread.
 */
using System;
using System.Linq;
using ObsaDex.DependencyInjection;
using ObsaDex.KeyValidation.SystemApis;

namespace ObsaDex.KeyValidation.Validation
{
	public class BackgroundTask<T> : IBackgroundTask<T>
		where T : EventArgs
	{
		public event EventHandler<T> Done;
		public event EventHandler<EventArgs> StillWorkingUpdate;
		public event EventHandler<ExceptionEventArgs> Error;

		readonly int _initialBackoffTimeInMilliSeconds = 10000;
		readonly int _backoffMultiplier = 2;

		public BackgroundTask ()
		{
			InitializeDependencyContainer ();
			// Each registration is added only if the container cannot already resolve the
			// interface, so earlier registrations are kept.
			RegisterInstanceInDependencyContainer<ITaskFactoryApi<T>> (new TaskFactoryApi<T> ());
			RegisterTypeInDependencyContainer<IThreadApi, ThreadApi> ();
		}

		static void InitializeDependencyContainer ()
		{
			if (Dependency.DependencyContainer == null) {
				Dependency.DependencyContainer = new UnityContainerAdapter ();
			}
		}

		static void RegisterTypeInDependencyContainer<TTheInterface, TTheType> () where TTheType : TTheInterface
		{
			try {
				Dependency.DependencyContainer.Resolve<TTheInterface> ();
			} catch (Unity.ResolutionFailedException) {
				Dependency.DependencyContainer.RegisterType<TTheInterface, TTheType> ();
			}
		}

		static void RegisterInstanceInDependencyContainer<TTheInterface> (TTheInterface theInstance)
		{
			try {
				Dependency.DependencyContainer.Resolve<TTheInterface> ();
			} catch (Unity.ResolutionFailedException) {
				Dependency.DependencyContainer.RegisterInstance<TTheInterface> (theInstance);
			}
		}

		public void DoWorkWithStillWorkingUpdatesAndRetries (Func<T> methodToCall, int stillWorkingUpdateFrequencyInMilliseconds)
		{
			RequireEventsToBeSet (stillWorkingUpdateFrequencyInMilliseconds);
			// Returns as soon as the work has started; results and errors come back only through
			// the events.
			Dependency.DependencyContainer.Resolve<ITaskFactoryApi<T>> ()
				.StartNew (() => RunMethodWithStillWorkingUpdatesAndRetries (methodToCall, stillWorkingUpdateFrequencyInMilliseconds));
		}

		void RequireEventsToBeSet (int stillWorkingUpdateFrequencyInMilliseconds)
		{
			if (Done == null) {
				throw new InvalidOperationException ("Done event handler must be set");
			}
			if (Error == null) {
				throw new InvalidOperationException ("Error event handler must be set");
			}
			// A frequency of -1 makes Wait block until completion, so no updates fire and no
			// handler is needed.
			if (stillWorkingUpdateFrequencyInMilliseconds > -1 && StillWorkingUpdate == null) {
				throw new InvalidOperationException ("Still working update event handler must be set if frequency is greater than -1");
			}
		}

		void RunMethodWithStillWorkingUpdatesAndRetries (Func<T> methodToCall, int stillWorkingUpdateFrequencyInMilliseconds)
		{
			var backoffTime = _initialBackoffTimeInMilliSeconds;
			var shouldRetry = true;

			while (shouldRetry) {
				try {
					RunMethodWithStillWorkingUpdates (methodToCall, stillWorkingUpdateFrequencyInMilliseconds);
					shouldRetry = false;
				} catch (AggregateException aggregateException) {
					if (ShouldRetryAfterError (aggregateException)) {
						// The back-off starts at 10000 ms and doubles after each retry: 10000,
						// then 20000, then 40000.
						SleepWhilePumpingStillWorkingUpdates (stillWorkingUpdateFrequencyInMilliseconds, backoffTime);

						backoffTime *= _backoffMultiplier;
						shouldRetry = true;
					} else {
						// When the handler has cleared Retry, the loop ends without raising Done.
						shouldRetry = false;
					}
				}
			}
		}

		void SleepWhilePumpingStillWorkingUpdates (int stillWorkingUpdateFrequencyInMilliseconds, int backOffTime)
		{
			var threadApi = Dependency.DependencyContainer.Resolve<IThreadApi> ();
			var task = Dependency.DependencyContainer.Resolve<ITaskFactoryApi<T>> ()
				.StartNew (() => threadApi.Sleep (backOffTime));
			// Waiting in slices lets StillWorkingUpdate keep firing while the back-off sleep runs
			// on its own task.
			while (!task.Wait (stillWorkingUpdateFrequencyInMilliseconds)) {
				OnStatusChanged (StillWorkingUpdate, null);
			}
		}

		void RunMethodWithStillWorkingUpdates (Func<T> methodToCall, int stillWorkingUpdateFrequencyInMilliseconds)
		{
			var task = Dependency.DependencyContainer.Resolve<ITaskFactoryApi<T>> ().StartNew (methodToCall);
			// Wait throws AggregateException if the method faulted, which skips Done and reaches
			// the catch in the retry loop.
			while (!task.Wait (stillWorkingUpdateFrequencyInMilliseconds)) {
				OnStatusChanged (StillWorkingUpdate, null);
			}
			OnStatusChanged (Done, task.Result);
		}

		bool ShouldRetryAfterError (AggregateException e)
		{
			var args = new ExceptionEventArgs (GetExceptionFromAggregate (e));
			OnStatusChanged (Error, args);
			// Read after the handlers return, so a handler can set Retry to false to stop
			// retrying.
			return args.Retry;
		}

		static Exception GetExceptionFromAggregate (AggregateException aggregateException)
		{
			if (aggregateException.InnerExceptions.Count == 1) {
				// A single inner exception is unwrapped so the handler sees, for example, the
				// WebException itself; otherwise the whole aggregate is passed on.
				return aggregateException.InnerExceptions.Single ();
			}
			return aggregateException;
		}

		void OnStatusChanged<TEvent> (EventHandler<TEvent> handler, TEvent args) where TEvent : EventArgs
		{
			if (handler != null) {
				handler (this, args);
			}
		}
	}
}
