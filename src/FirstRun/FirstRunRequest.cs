/*
 * Holds the data for a first-run call: a unique identifier, a product name and a product version,
 * all set once in the constructor. The notifier rejects the request if any of them is null or
 * whitespace.
 */
namespace ObsaDex.KeyValidation.FirstRun
{
    public class FirstRunRequest
    {
        public string UniqueIdentifier { get; private set; }
        public string ProductName { get; private set; }
        public string ProductVersion { get; private set; }

        public FirstRunRequest(string uniqueIdentifier, string productName, string productVersion)
        {
            UniqueIdentifier = uniqueIdentifier;
            ProductName = productName;
            ProductVersion = productVersion;
        }
    }
}
