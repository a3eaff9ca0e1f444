/*
 * Sends a key validation request to the activation server as signed JSON and turns the reply's
 * ValidationResult field into the enum.
 */
using System;
using Codeplex.Data;
using ObsaDex.CloudServices.SecureApi;
using ObsaDex.KeyValidation.Validation;

namespace ObsaDex.KeyValidation.SystemApis
{
	public class ActivationApi : IActivationApi
	{
		readonly Uri _baseServerUri;
		readonly string _apiPublicKey;
		readonly string _apiSecretKey;

		public ActivationApi (string apiPublicKey, string apiSecretKey, Uri baseServerUri)
		{
			_apiPublicKey = apiPublicKey;
			_apiSecretKey = apiSecretKey;
			_baseServerUri = baseServerUri;
		}

		public ValidationResult ValidateKey (KeyValidationRequest validationRequest)
		{
			var requestBody = DynamicJson.Serialize (validationRequest);

			// The leading slash replaces any path on the base URI, keeping only its scheme, host
			// and port.
			var request = new SecuredJsonRequest (new Uri (_baseServerUri, "/v/1/activation/validatekey"));
			dynamic result = request.DoPost (requestBody, _apiPublicKey, _apiSecretKey);
			return (ValidationResult)result.ValidationResult;
		}
	}
}
