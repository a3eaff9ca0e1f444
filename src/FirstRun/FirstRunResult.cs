/*
 * Negative values are errors, mirroring ErrorResult with negated values; 0 means unset, 50 means
 * still working and 100 means success.
 */
namespace ObsaDex.KeyValidation.FirstRun
{
    public enum FirstRunResult
    {
        PossibleProxyError = -6,
        ProxyError = -5,
        TimeoutError = -4,
        ServerError = -3,
        InternetConnectionError = -2,
        Error = -1,
        ResultNotSet = 0,
        StillWorking = 50,
        Success = 100,
    }
}
