/*
 * Sends first-run notifications to a server. Both public methods build an endpoint relative to the
 * base server URI and share CallFirstRunMethod, which serializes the request to JSON, posts it
 * signed with the stored public and secret keys, and turns the response's Success flag into a
 * FirstRunResult.
 */
using System;
using Codeplex.Data;
using ObsaDex.KeyValidation.SystemApis;


namespace ObsaDex.KeyValidation.FirstRun
{
    internal class FirstRunApi
    {
        private readonly Uri _baseServer;
        private readonly string _apiPublicKey;
        private readonly string _apiSecretKey;

        public FirstRunApi(Uri server, string apiPublicKey, string apiSecretKey)
        {
            _baseServer = server;
            _apiPublicKey = apiPublicKey;
            _apiSecretKey = apiSecretKey;
        }

        public FirstRunResult SendFirstRunWithKey(FirstRunRequest request)
        {
            // A relative path starting with "/" replaces any path already on the base URI.
            return CallFirstRunMethod(request, new Uri(_baseServer, "/v/1/activation/FirstRunWithKey"));
        }

        public FirstRunResult SendFirstRunWithoutKey(FirstRunRequest request)
        {
            return CallFirstRunMethod(request, new Uri(_baseServer, "/v/1/activation/FirstRunWithoutKey"));
        }
        private FirstRunResult CallFirstRunMethod(FirstRunRequest request, Uri url)
        {
            // A null request is sent as an empty body rather than as JSON.
            var serializedRequest = request == null ? string.Empty : DynamicJson.Serialize(request);
            var jsonRequest = new SecuredJsonRequest(url);
            dynamic result = jsonRequest.DoPost(serializedRequest, _apiPublicKey, _apiSecretKey);
            // Only Success or Error come out of here; the finer error codes are produced by the
            // notifier's error path from exceptions.
            if (result.Success)
            {
                return FirstRunResult.Success;
            }
            return FirstRunResult.Error;
        }
    }
}
