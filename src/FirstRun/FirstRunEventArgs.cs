/*
 * Carries a first-run status to StatusChanged handlers. It is built either from a result directly
 * or from an ErrorResult and exception, which is translated into a FirstRunResult with the
 * exception text kept.
 */
using System;
using ObsaDex.KeyValidation.Validation;


namespace ObsaDex.KeyValidation.FirstRun
{
    public class FirstRunEventArgs : EventArgs
    {
        public FirstRunResult FirstRunResult { get; private set; }
        /// <summary>
        /// Stays null when the result-only constructor is used.
        /// </summary>
        public string ErrorInformation { get; private set; }


        public FirstRunEventArgs(FirstRunResult result)
        {
            FirstRunResult = result;
        }

        public FirstRunEventArgs(ErrorResult result, Exception exception)
        {
            FirstRunResult = ConvertErrorResult(result);
            // The exception must not be null; ToString keeps the message and stack trace.
            ErrorInformation = exception.ToString();
        }

        /// <summary>
        /// Maps each error to the FirstRunResult of the same name; UnexpectedError and any other
        /// value become Error.
        /// </summary>
        private static FirstRunResult ConvertErrorResult(ErrorResult result)
        {
            switch (result)
            {
                case ErrorResult.InternetConnectionError:
                    return FirstRunResult.InternetConnectionError;
                case ErrorResult.PossibleProxyError:
                    return FirstRunResult.PossibleProxyError;
                case ErrorResult.ProxyError:
                    return FirstRunResult.ProxyError;
                case ErrorResult.ResultNotSet:
                    return FirstRunResult.ResultNotSet;
                case ErrorResult.ServerError:
                    return FirstRunResult.ServerError;
                case ErrorResult.TimeoutError:
                    return FirstRunResult.TimeoutError;
                default:
                    return FirstRunResult.Error;
            }
        }
    }
}
