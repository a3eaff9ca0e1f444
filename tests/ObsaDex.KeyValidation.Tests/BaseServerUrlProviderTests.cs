/*
 * Uses the test class as the IFileReader handed to BaseServerUrlProvider, so each row's text
 * stands in for the file's contents. Only the exact names Local, Dev, Stage and Live pick their
 * server. Empty text, an unclosed tag, another element and lowercase all expect the live server.
 */
using System;
using ObsaDex.KeyValidation.SystemApis;
using ObsaDex.KeyValidation.Validation;
using Xunit;

namespace ObsaDex.KeyValidation.Tests
{
    public class BaseServerUrlProviderTests : IFileReader
    {
        private string _activationServerXml;

        public string GetStringIfExists(string fileName)
        {
            // Fails the test if the provider asks for any file other than activationserver.xml.
            Assert.Equal("activationserver.xml", fileName);
            return _activationServerXml;
        }

        [Theory]
        [InlineData("<server>Local</server>", "https://activation.local.example:446/")]
        [InlineData("<server>Dev</server>", "https://activation.dev.example")]
        [InlineData("<server>Stage</server>", "https://activation.stage.example")]
        [InlineData("<server>Live</server>", "https://activation.live.example")]
        [InlineData("", "https://activation.live.example")]
        [InlineData("<server>Local", "https://activation.live.example")]
        [InlineData("<servers>Local</servers>", "https://activation.live.example")]
        [InlineData("<server>local</server>", "https://activation.live.example")]
        public void ChoosesTheServerThatTheFileNames(string activationServerXml, string expectedUrl)
        {
            _activationServerXml = activationServerXml;

            Assert.Equal(new Uri(expectedUrl), new BaseServerUrlProvider(this).GetServerUrl());
        }
    }
}
