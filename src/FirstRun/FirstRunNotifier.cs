/*
 * Runs first-run calls in the background and reports their progress through the StatusChanged
 * event. The constructor makes sure a dependency container exists with a per-resolve
 * IBackgroundTask registration, checks the keys, and builds a FirstRunApi pointed at the server
 * URL read through a file reader. Each send method validates its input, wraps the API call in a
 * delegate, resolves a fresh background task, routes its Done, Error and still-working events to
 * StatusChanged, and starts it. A StatusChanged handler must be attached before sending.
 */
using System;
using ObsaDex.DependencyInjection;
using ObsaDex.KeyValidation.SystemApis;
using ObsaDex.KeyValidation.Validation;


namespace ObsaDex.KeyValidation.FirstRun
{
    public class FirstRunNotifier
    {
        private readonly FirstRunApi _firstRunApi;
        public event EventHandler<FirstRunEventArgs> StatusChanged;

        public FirstRunNotifier(string apiPublicKey, string apiSecretKey)
        {
            // Runs before the key checks, so container setup happens even when the constructor
            // then throws.
            EnsureDependenciesAreSetup();
            if (string.IsNullOrWhiteSpace(apiPublicKey)) { throw new ArgumentException("Api Public key must be specified."); }
            if (string.IsNullOrWhiteSpace(apiSecretKey)) { throw new ArgumentException("Api Secret key must be specified."); }
            var baseServerUrlProvider = new BaseServerUrlProvider(new SystemFileReader());
            _firstRunApi = new FirstRunApi(baseServerUrlProvider.GetServerUrl(), apiPublicKey, apiSecretKey);
        }


        private static void EnsureDependenciesAreSetup()
        {
            if (Dependency.DependencyContainer == null)
            {
                // If someone forget to initialize the dependency container, we will create one for them to use
                Dependency.DependencyContainer = new UnityContainerAdapter();
            }

            AddBackgroundTaskSupport();
        }


        /// <summary>
        /// Resolving probes for an existing registration; the resolved instance is discarded. A
        /// ResolutionFailedException means none exists, so the type is registered, and an existing
        /// registration is left as it is.
        /// </summary>
        private static void AddBackgroundTaskSupport()
        {
            try
            {
                Dependency.DependencyContainer.Resolve<IBackgroundTask<FirstRunEventArgs>>();
            }
            catch (Unity.ResolutionFailedException)
            {
                // Need to add our resolvable background worker because we need new intstances, not a singleton.
                // Then Register the implementation type for that interface.
                Dependency.DependencyContainer.RegisterType<IBackgroundTask<FirstRunEventArgs>, BackgroundTask<FirstRunEventArgs>>();
            }
        }


        /// <summary>
        /// Returns once the task is started; the outcome arrives only through StatusChanged.
        /// </summary>
        public void SendFirstRunWithKeyAsync(FirstRunRequest firstRunRequest, int stillWorkingUpdateFrequencyInMilliseconds)
        {
            ValidateParameters(firstRunRequest, stillWorkingUpdateFrequencyInMilliseconds);

            // The request is captured by the lambda and only sent when the background task invokes
            // it.
            Func<FirstRunEventArgs> methodToCall = () => new FirstRunEventArgs(_firstRunApi.SendFirstRunWithKey(firstRunRequest));
            CallFirstRunAsync(stillWorkingUpdateFrequencyInMilliseconds, methodToCall);
        }

        public void SendFirstRunWithoutKeyAsync(FirstRunRequest firstRunRequest, int stillWorkingUpdateFrequencyInMilliseconds)
        {
            ValidateParameters(firstRunRequest, stillWorkingUpdateFrequencyInMilliseconds);

            Func<FirstRunEventArgs> methodToCall = () => new FirstRunEventArgs(_firstRunApi.SendFirstRunWithoutKey(firstRunRequest));
            CallFirstRunAsync(stillWorkingUpdateFrequencyInMilliseconds, methodToCall);
        }

        private void CallFirstRunAsync(int stillWorkingUpdateFrequencyInMilliseconds, Func<FirstRunEventArgs> func)
        {
            // A new task is resolved per call, and handlers are attached before it starts so its
            // first events are not lost.
            var task = Dependency.DependencyContainer.Resolve<IBackgroundTask<FirstRunEventArgs>>();
            task.Done += (sender, args) => OnStatusChangedEvent(args);
            task.Error += TaskError;
            // Still-working updates carry no data from the task; each is reported as
            // FirstRunResult.StillWorking.
            task.StillWorkingUpdate += (sender, args) => OnStatusChangedEvent(new FirstRunEventArgs(FirstRunResult.StillWorking));
            task.DoWorkWithStillWorkingUpdatesAndRetries(func, stillWorkingUpdateFrequencyInMilliseconds);
        }


        /// <summary>
        /// Checks that a handler is attached, then that each request field is not null or
        /// whitespace, then the frequency; the first failing check throws.
        /// </summary>
        private void ValidateParameters(FirstRunRequest firstRunRequest, int stillWorkingUpdateFrequencyInMilliseconds)
        {
            if (StatusChanged == null)
            {
                throw new InvalidOperationException("StatusChanged event handler must be set");
            }

            if (string.IsNullOrWhiteSpace(firstRunRequest.UniqueIdentifier))
            {
                throw new ArgumentException("FirstRunRequest.UniqueIdentifier cannot be null or empty");
            }

            if (string.IsNullOrWhiteSpace(firstRunRequest.ProductName))
            {
                throw new ArgumentException("FirstRunRequest.ProductName cannot be null or empty");
            }

            if (string.IsNullOrWhiteSpace(firstRunRequest.ProductVersion))
            {
                throw new ArgumentException("FirstRunRequest.ProductVersion cannot be null or empty");
            }

            // Accepts -1 and any value above it; how -1 is used is left to the background task.
            if (stillWorkingUpdateFrequencyInMilliseconds < -1)
            {
                throw new ArgumentException("Still working update frequency must be -1 or higher");
            }
        }

        /// <summary>
        /// Virtual so a subclass can intercept status changes; without a handler the status is
        /// dropped.
        /// </summary>
        protected virtual void OnStatusChangedEvent(FirstRunEventArgs args)
        {
            if (StatusChanged != null)
            {
                StatusChanged(this, args);
            }
        }

        /// <summary>
        /// WebErrorParser classifies the failure, and the exception text travels with the event for
        /// diagnosis.
        /// </summary>
        private void TaskError(object sender, ExceptionEventArgs args)
        {
            var error = WebErrorParser.ParseResult(sender, args);
            OnStatusChangedEvent(new FirstRunEventArgs(error, args.Exception));
        }

    }
}
