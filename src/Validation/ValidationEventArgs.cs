/*
 * Outcome reported by KeyValidator. The first constructor carries a server result or a
 * still-working result with no error text. The second maps an ErrorResult to the ValidationResult
 * of the same name and stores the exception's ToString output, message and stack trace, as
 * ErrorInformation.
 */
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

		public ValidationEventArgs (ErrorResult errorResult, Exception exception)
		{
			ValidationResult = ConvertErrorResult (errorResult);
			ErrorInformation = exception.ToString ();
		}

		static ValidationResult ConvertErrorResult (ErrorResult result)
		{
			switch (result) {
				case ErrorResult.InternetConnectionError:
					return ValidationResult.InternetConnectionError;
				case ErrorResult.PossibleProxyError:
					return ValidationResult.PossibleProxyError;
				case ErrorResult.ProxyError:
					return ValidationResult.ProxyError;
				case ErrorResult.ResultNotSet:
					return ValidationResult.ResultNotSet;
				case ErrorResult.ServerError:
					return ValidationResult.ServerError;
				case ErrorResult.TimeoutError:
					return ValidationResult.TimeoutError;
				// UnexpectedError and any other unlisted ErrorResult fall to the generic Error.
				default:
					return ValidationResult.Error;
			}
		}
	}
}
