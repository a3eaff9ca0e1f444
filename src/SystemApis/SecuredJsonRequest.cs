/*
 * Posts a JSON body to a fixed URL with an Authorization signature and a Key header, and returns
 * the parsed JSON reply as a dynamic object. The signature covers the method, the path and a query
 * string rebuilt from the body's top-level fields. The headers are added before the request stream
 * is opened, because HttpWebRequest headers cannot change once the body is being written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Codeplex.Data;
using ObsaDex.CloudServices.SecureApi;

namespace ObsaDex.KeyValidation.SystemApis
{
	public class SecuredJsonRequest
	{
		protected Uri Url { get; set; }

		public SecuredJsonRequest (Uri url)
		{
			Url = url;
		}

		public dynamic DoPost (string jsonBody, string apiPublicKey, string apiSecretKey)
		{
			// Sign URL
			var webRequest = (HttpWebRequest)WebRequest.Create (Url);
			webRequest.Accept = "application/json";
			// Counted in UTF-8 bytes so it matches the bytes written to the request stream below.
			webRequest.ContentLength = Encoding.UTF8.GetByteCount (jsonBody);
			webRequest.ContentType = "application/json";
			webRequest.Method = "POST";

			// add query string, if any
			string queryString = Url.Query;

			// add ampersand if needed
			if (Url.Query.Length > 0) {
				queryString += "&";
			}

			foreach (KeyValuePair<string, dynamic> parameter in DynamicJson.Parse (jsonBody)) {
				queryString += parameter.Key + "=" + parameter.Value + "&";
			}
			// Drops the trailing ampersand: a body of {"Key":"abc","ProductName":"X"} with no URL
			// query gives "Key=abc&ProductName=X".
			queryString = queryString.Remove (queryString.Length - 1, 1);

			string callSignature = SecureCallSignature.GetCallSignature (apiPublicKey, apiSecretKey, webRequest.Method, Url.AbsolutePath, queryString);
			webRequest.Headers.Add ("Authorization", callSignature);
			webRequest.Headers.Add ("Key", apiPublicKey);

			using (Stream dataStream = webRequest.GetRequestStream ()) {
				var data = Encoding.UTF8.GetBytes (jsonBody);
				dataStream.Write (data, 0, data.Length);
			}

			using (WebResponse webResponse = webRequest.GetResponse ()) {
				return DynamicJson.Parse (webResponse.GetResponseStream ());
			}
		}
	}
}
