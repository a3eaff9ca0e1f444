using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;

namespace ObsaDex.KeyValidation.SystemApis
{
	public class SystemFileReader : IFileReader
	{
		/// <summary>
		/// Any read failure returns an empty string, which callers treat like a missing file. Lines
		/// are rejoined with Environment.NewLine.
		/// </summary>
		public string GetStringIfExists (string fileName)
		{
			try {
				var sb = new StringBuilder ();
				var filePath = fileName;
				var bundleDir = Path.GetDirectoryName (Assembly.GetExecutingAssembly ().GetName ().CodeBase);
				if (!String.IsNullOrEmpty (bundleDir)) {
					// CodeBase is a file URI. After GetDirectoryName it begins with "file:\" on
					// Windows and "file:" on Linux, which is removed to leave a local directory.
					bundleDir = bundleDir.Replace ("file:\\", string.Empty).Replace ("file:", string.Empty);
					filePath = Path.Combine (bundleDir, fileName);
				}

				var allLines = File.ReadAllLines (filePath);
				foreach (var line in allLines) {
					sb.AppendLine (line);
				}
				return sb.ToString ();
			} catch (ArgumentException) {
				return string.Empty;
			} catch (PathTooLongException) {
				return string.Empty;
			} catch (DirectoryNotFoundException) {
				return string.Empty;
			} catch (IOException) {
				return string.Empty;
			} catch (UnauthorizedAccessException) {
				return string.Empty;
			} catch (NotSupportedException) {
				return string.Empty;
			} catch (SecurityException) {
				return string.Empty;
			}
		}
	}
}
