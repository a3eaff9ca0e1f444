/*
 * Sorts a failure from a validation attempt into an ErrorResult, and turns retrying off for
 * unexpected failures by clearing args.Retry. Exception types are matched exactly, so a subclass
 * of a listed type falls through to UnexpectedError.
 */
using System;
using System.Net;
using System.Xml;

namespace ObsaDex.KeyValidation.Validation
{
	public static class WebErrorParser
	{
		public static ErrorResult ParseResult (object sender, ExceptionEventArgs args)
		{
			if (args.Exception == null) {
				return ErrorResult.ResultNotSet;
			}

			Type exceptionType = args.Exception.GetType ();
			if (exceptionType == typeof (WebException)) {
				var webException = args.Exception as WebException;

				// Connection-level statuses map to InternetConnectionError and leave Retry on, so
				// the call is attempted again after the back-off.
				switch (webException.Status) {
					case WebExceptionStatus.NameResolutionFailure:
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.ReceiveFailure:
					case WebExceptionStatus.SendFailure:
					case WebExceptionStatus.PipelineFailure:
					case WebExceptionStatus.RequestCanceled:
					case WebExceptionStatus.ConnectionClosed:
					case WebExceptionStatus.KeepAliveFailure:
						return ErrorResult.InternetConnectionError;

					case WebExceptionStatus.ProtocolError:
						// A protocol error carries the HTTP reply; 407 Proxy Authentication
						// Required is treated as a proxy problem, and any other status as a server
						// error.
						using (var response = (HttpWebResponse)webException.Response) {
							if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired) {
								return ErrorResult.ProxyError;
							}
						}
						return ErrorResult.ServerError;

					case WebExceptionStatus.Timeout:
						return ErrorResult.TimeoutError;

					case WebExceptionStatus.ProxyNameResolutionFailure:
						return ErrorResult.ProxyError;

					default:
						args.Retry = false;
						return ErrorResult.UnexpectedError;
				}
			}

			if (exceptionType == typeof (XmlException)) {
				return ErrorResult.PossibleProxyError;
			}

			if (exceptionType == typeof (InvalidOperationException)) {
				return ErrorResult.ServerError;
			}

			if (exceptionType == typeof (NotSupportedException)) {
				return ErrorResult.ServerError;
			}

			// Every other exception type stops the retry loop.
			args.Retry = false;
			return ErrorResult.UnexpectedError;
		}
	}
}
