/*
 * Contract for reading a file's contents as a string by file name.
 */
namespace ObsaDex.KeyValidation.SystemApis
{
    public interface IFileReader
    {
        string GetStringIfExists(string fileName);
    }
}
