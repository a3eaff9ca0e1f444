/*
 * Immutable key validation request. DynamicJson serializes its public properties, so their names
 * become the JSON fields and the signed query parameters sent to the server.
 */
namespace ObsaDex.KeyValidation.Validation
{
	public class KeyValidationRequest
	{
		public string Key { get; private set; }
		public string ProductName { get; private set; }
		public string ProductVersion { get; private set; }
		public string UniqueIdentifier { get; private set; }
		public int DaysSinceInstall { get; private set; }

		public KeyValidationRequest (string key, string product, string version, string uniqueIdentifier, int daysSinceInstall)
		{
			Key = key;
			ProductName = product;
			ProductVersion = version;
			UniqueIdentifier = uniqueIdentifier;
			DaysSinceInstall = daysSinceInstall;
		}
	}
}
