/*
 * Server environments, numbered from -1 for Local up to 2 for Live.
 */
namespace ObsaDex.KeyValidation.Validation
{
    public enum BaseServer
    {
        Local  = -1,
        Dev = 0,
        Stage = 1,
        Live = 2
    }
}
