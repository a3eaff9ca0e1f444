/*
 * Key validation outcomes laid out like FirstRunResult: negative values are errors, 0 is unset, 1
 * is Invalid, 50 is still working and 100 is Valid.
 */
namespace ObsaDex.KeyValidation.Validation
{
    public enum ValidationResult
    {
        PossibleProxyError = -6,
        ProxyError = -5,
        TimeoutError = -4,
        ServerError = -3,
        InternetConnectionError = -2,
        Error = -1,
        ResultNotSet = 0,
        Invalid = 1,
        StillWorking = 50,
        Valid = 100
    }
}
