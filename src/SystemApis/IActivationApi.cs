/*
 * Contract for checking a key request and returning its ValidationResult.
 */
using ObsaDex.KeyValidation.Validation;

namespace ObsaDex.KeyValidation.SystemApis
{
    public interface IActivationApi
    {
        ValidationResult ValidateKey(KeyValidationRequest validationRequest);
    }
}
