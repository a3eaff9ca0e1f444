using System;

namespace ObsaDex.KeyValidation.Validation
{
	public class ValidationEventArgs : EventArgs
	{
		public ValidationResult ValidationResult { get; private set; }
		public string ErrorInformation { get; private set; }

		public ValidationEventArgs (ValidationResult validationResult)
		{
			ValidationResult = validationResult;
		}

		/// <summary>
		/// The exception must be non-null, since ToString is called on it. ErrorInformation keeps
		/// the full text, including the stack trace.
		/// </summary>
		public ValidationEventArgs (ErrorResult errorResult, Exception exception)
		{
			ValidationResult = ConvertErrorResult (errorResult);
			ErrorInformation = exception.ToString ();
		}

		/// <summary>
		/// Each ErrorResult maps to the ValidationResult of the same name. UnexpectedError and any
		/// other value become the general Error.
		/// </summary>
		static ValidationResult ConvertErrorResult (ErrorResult result)
		{
			switch (result) {
				case ErrorResult.InternetConnectionError:
					return Validation.ValidationResult.InternetConnectionError;
				case ErrorResult.PossibleProxyError:
					return Validation.ValidationResult.PossibleProxyError;
				case ErrorResult.ProxyError:
					return Validation.ValidationResult.ProxyError;
				case ErrorResult.ResultNotSet:
					return Validation.ValidationResult.ResultNotSet;
				case ErrorResult.ServerError:
					return Validation.ValidationResult.ServerError;
				case ErrorResult.TimeoutError:
					return Validation.ValidationResult.TimeoutError;
				default:
					return Validation.ValidationResult.Error;
			}
		}
	}
}
