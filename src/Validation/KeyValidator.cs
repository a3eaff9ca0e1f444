/*
 * Public entry point for key validation. The constructor registers a BackgroundTask in the
 * dependency container unless one already resolves, checks the API key pair and fixes the server
 * URL from configuration. ValidateKeyAsync then runs ActivationApi.ValidateKey on that background
 * task. Every outcome is reported through StatusChanged: StillWorking while waiting, the server's
 * result when the call is done, or an error result mapped from the exception.
 */
using System;
using ObsaDex.DependencyInjection;
using ObsaDex.KeyValidation.SystemApis;

namespace ObsaDex.KeyValidation.Validation
{
	public class KeyValidator
	{
		public event EventHandler<ValidationEventArgs> StatusChanged;

		readonly ActivationApi _activationApi;

		public KeyValidator (string apiPublicKey, string apiSecretKey)
		{
			EnsureDependenciesAreSetup ();

			if (string.IsNullOrWhiteSpace (apiPublicKey)) {
				throw new ArgumentException ("Api Public key must be specified.");
			}
			if (string.IsNullOrWhiteSpace (apiSecretKey)) {
				throw new ArgumentException ("Api Secret key must be specified.");
			}

			// The server URL is read once here, so configuration changes apply only to validators
			// created afterwards.
			var serverUrlProvider = new BaseServerUrlProvider (new SystemFileReader ());
			var baseServerUrl = serverUrlProvider.GetServerUrl ();

			_activationApi = new ActivationApi (apiPublicKey, apiSecretKey, baseServerUrl);
		}

		static void EnsureDependenciesAreSetup ()
		{
			if (Dependency.DependencyContainer == null) {
				Dependency.DependencyContainer = new UnityContainerAdapter ();
			}

			try {
				Dependency.DependencyContainer.Resolve<IBackgroundTask<ValidationEventArgs>> ();
			} catch (Unity.ResolutionFailedException) {
				// Unity's default registration creates a new instance on each Resolve, so each
				// ValidateKeyAsync call gets a task with its own handlers.
				Dependency.DependencyContainer.RegisterType<IBackgroundTask<ValidationEventArgs>, BackgroundTask<ValidationEventArgs>> ();
			}
		}

		public void ValidateKeyAsync (KeyValidationRequest request, int stillWorkingUpdateFrequencyInMilliseconds)
		{
			ValidateParameters (request, stillWorkingUpdateFrequencyInMilliseconds);

			var backgroundTask = Dependency.DependencyContainer.Resolve<IBackgroundTask<ValidationEventArgs>> ();
			backgroundTask.Done += (sender, args) => OnStatusChanged (args);
			// Subscribed before the work starts, because the background task throws if Done or
			// Error has no handler.
			backgroundTask.Error += TaskError;
			backgroundTask.StillWorkingUpdate += (sender, args) => OnStatusChanged (ValidationResult.StillWorking);

			Func<ValidationEventArgs> methodToCall = () => new ValidationEventArgs (_activationApi.ValidateKey (request));
			backgroundTask.DoWorkWithStillWorkingUpdatesAndRetries (methodToCall, stillWorkingUpdateFrequencyInMilliseconds);
		}

		public void TaskError (object sender, ExceptionEventArgs args)
		{
			// parse the error
			var result = WebErrorParser.ParseResult (sender, args);
			OnStatusChanged (new ValidationEventArgs (result, args.Exception));
		}

		void ValidateParameters (KeyValidationRequest request, int stillWorkingUpdateFrequencyInMilliseconds)
		{
			if (request == null) {
				throw new ArgumentNullException ("request", "KeyValidationRequest cannot be null");
			}
			// A value of -1 turns still-working updates off; larger values are the polling
			// interval in milliseconds.
			if (stillWorkingUpdateFrequencyInMilliseconds < -1) {
				throw new ArgumentException ("Still working update frequency must be -1 or higher");
			}

			if (string.IsNullOrWhiteSpace (request.ProductName)) {
				throw new ArgumentException ("KeyValidationRequest.Product must be set and non-whitespace");
			}

			if (string.IsNullOrWhiteSpace (request.ProductVersion)) {
				throw new ArgumentException ("KeyValidationRequest.Version must be set and non-whitespace");
			}

			if (string.IsNullOrWhiteSpace (request.UniqueIdentifier)) {
				throw new ArgumentException ("KeyValidationRequest.UniqueIdentifier must be set and non-whitespace");
			}

			// Required because OnStatusChanged invokes StatusChanged without a null check.
			if (StatusChanged == null) {
				throw new InvalidOperationException ("StatusChanged event handler must be set");
			}
		}

		void OnStatusChanged (ValidationEventArgs args)
		{
			StatusChanged (this, args);
		}

		void OnStatusChanged (ValidationResult validationResult)
		{
			OnStatusChanged (new ValidationEventArgs (validationResult));
		}
	}
}
