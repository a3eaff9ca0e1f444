/*
 * Builds ValidationEventArgs and FirstRunEventArgs from each ErrorResult. It expects the result of
 * the same name, except UnexpectedError, which becomes Error.
 */
using System;
using ObsaDex.KeyValidation.FirstRun;
using ObsaDex.KeyValidation.Validation;
using Xunit;

namespace ObsaDex.KeyValidation.Tests
{
    public class EventArgsTests
    {
        [Theory]
        [InlineData(ErrorResult.ResultNotSet, ValidationResult.ResultNotSet, FirstRunResult.ResultNotSet)]
        [InlineData(ErrorResult.UnexpectedError, ValidationResult.Error, FirstRunResult.Error)]
        [InlineData(ErrorResult.InternetConnectionError, ValidationResult.InternetConnectionError, FirstRunResult.InternetConnectionError)]
        [InlineData(ErrorResult.ServerError, ValidationResult.ServerError, FirstRunResult.ServerError)]
        [InlineData(ErrorResult.TimeoutError, ValidationResult.TimeoutError, FirstRunResult.TimeoutError)]
        [InlineData(ErrorResult.ProxyError, ValidationResult.ProxyError, FirstRunResult.ProxyError)]
        [InlineData(ErrorResult.PossibleProxyError, ValidationResult.PossibleProxyError, FirstRunResult.PossibleProxyError)]
        public void ErrorResultsBecomeTheResultOfTheSameName(ErrorResult error, ValidationResult validationResult, FirstRunResult firstRunResult)
        {
            // One exception type serves every row, so the expected result must follow the
            // ErrorResult argument and not the kind of exception.
            var exception = new TimeoutException("no answer");

            var validationArgs = new ValidationEventArgs(error, exception);
            var firstRunArgs = new FirstRunEventArgs(error, exception);

            Assert.Equal(validationResult, validationArgs.ValidationResult);
            Assert.Equal(firstRunResult, firstRunArgs.FirstRunResult);
        }
    }
}
