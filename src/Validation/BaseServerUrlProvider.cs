/*
 * Chooses the activation server from an optional activationserver.xml that is read through the
 * file reader. It falls back to the live server when the file is absent or empty, its XML is
 * malformed, no element is named server, or the value is not a BaseServer member name.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ObsaDex.KeyValidation.SystemApis;

namespace ObsaDex.KeyValidation.Validation
{
	public class BaseServerUrlProvider
	{
		readonly IFileReader _fileReader;

		public BaseServerUrlProvider (IFileReader fileReader)
		{
			_fileReader = fileReader;
		}

		public Uri GetServerUrl ()
		{
			var serverConfigFile = _fileReader.GetStringIfExists ("activationserver.xml");
			var server = BaseServer.Live;

			if (!string.IsNullOrWhiteSpace (serverConfigFile)) {
				using (var reader = new StringReader (serverConfigFile)) {
					server = ParseServerFromXml (reader);
				}
			}
			return TranslateServerToUri (server);
		}

		static BaseServer ParseServerFromXml (TextReader reader)
		{
			string serverValue;
			try {
				serverValue = XDocument
					.Load (reader)
					.Descendants ()
					.First (x => x.Name == "server").Value;
			} catch (InvalidOperationException) {
				return BaseServer.Live;
			} catch (XmlException) {
				return BaseServer.Live;
			}

			BaseServer result;
			// Enum.TryParse is case-sensitive here: <server>Stage</server> selects the stage URI,
			// while "stage" falls back to Live.
			if (!Enum.TryParse (serverValue, out result)) {
				result = BaseServer.Live;
			}

			return result;
		}

		static Uri TranslateServerToUri (BaseServer server)
		{
			switch (server) {
				case BaseServer.Local:
					return new Uri ("https://activation.local.example:446/");
				case BaseServer.Dev:
					return new Uri ("https://activation.dev.example");
				case BaseServer.Stage:
					return new Uri ("https://activation.stage.example");
				// Live, and any other value, including undefined numbers that TryParse accepts,
				// map to the live URI.
				default:
					return new Uri ("https://activation.live.example");
			}
		}
	}
}
