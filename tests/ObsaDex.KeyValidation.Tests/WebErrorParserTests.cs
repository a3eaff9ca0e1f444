/*
 * Passes ExceptionEventArgs to WebErrorParser.ParseResult and checks both the ErrorResult it
 * returns and what Retry holds afterwards. GetErrorStatus produces a genuine HTTP error
 * WebException from a one-shot loopback server, because a protocol error's response cannot simply
 * be built by hand.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using ObsaDex.KeyValidation.Validation;
using Xunit;

namespace ObsaDex.KeyValidation.Tests
{
    public class WebErrorParserTests
    {
        /// <summary>
        /// Only the rows expecting UnexpectedError, TrustFailure and ObjectDisposedException,
        /// expect Retry to be cleared. A null exception expects ResultNotSet with Retry still set.
        /// </summary>
        public static TheoryData<Exception, ErrorResult, bool> Failures = new TheoryData<Exception, ErrorResult, bool>
        {
            { null, ErrorResult.ResultNotSet, true },
            { new WebException("down", WebExceptionStatus.ConnectFailure), ErrorResult.InternetConnectionError, true },
            { new WebException("slow", WebExceptionStatus.Timeout), ErrorResult.TimeoutError, true },
            { new WebException("proxy", WebExceptionStatus.ProxyNameResolutionFailure), ErrorResult.ProxyError, true },
            { new WebException("certificate", WebExceptionStatus.TrustFailure), ErrorResult.UnexpectedError, false },
            { new XmlException("not xml"), ErrorResult.PossibleProxyError, true },
            { new InvalidOperationException(), ErrorResult.ServerError, true },
            { new NotSupportedException(), ErrorResult.ServerError, true },
            { new ObjectDisposedException("request"), ErrorResult.UnexpectedError, false },
        };

        [Theory]
        [MemberData(nameof(Failures))]
        public void ClassifiesEachFailureAndStopsRetriesOnlyForUnexpectedOnes(Exception exception, ErrorResult expected, bool retry)
        {
            var args = new ExceptionEventArgs(exception);

            Assert.Equal(expected, WebErrorParser.ParseResult(this, args));
            Assert.Equal(retry, args.Retry);
        }

        [Theory]
        [InlineData(407, ErrorResult.ProxyError)]
        [InlineData(401, ErrorResult.ServerError)]
        public void AnErrorStatusIsAProxyErrorOnlyWhenTheProxyWantsCredentials(int status, ErrorResult expected)
        {
            // Both statuses arrive as ProtocolError, and only the 407 row expects a proxy error.
            var args = new ExceptionEventArgs(GetErrorStatus(status));

            Assert.Equal(expected, WebErrorParser.ParseResult(this, args));
            Assert.True(args.Retry);
        }

        /// <summary>
        /// The WebException that a real request gets from a server on this machine answering with the status.
        /// </summary>
        private static WebException GetErrorStatus(int status)
        {
            // Port 0 picks a free port. The server task serves exactly one connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var request = new StreamReader(stream);
                    // Reads up to the blank line that ends the request headers. An empty string or
                    // a null at end of stream both stop the loop.
                    while (!string.IsNullOrEmpty(request.ReadLine()))
                    {
                    }
                    // Content-Length 0 and Connection: close give the client a complete empty
                    // response with the chosen status.
                    var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Refused\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            try
            {
#pragma warning disable SYSLIB0014 // WebErrorParser reads what HttpWebRequest throws.
                // HttpWebRequest's GetResponse throws a WebException with status ProtocolError for
                // a non-success answer.
                WebRequest.Create("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/").GetResponse();
#pragma warning restore SYSLIB0014
                // Reached only if no exception came. The WebException catch does not take this
                // exception, so the test fails.
                throw new InvalidOperationException("the request did not fail");
            }
            catch (WebException e)
            {
                Assert.Equal(WebExceptionStatus.ProtocolError, e.Status);
                return e;
            }
            finally
            {
                // Runs even when an assertion fails. Waiting first lets the one-shot server
                // finish, and any exception it threw surfaces wrapped in an AggregateException.
                server.Wait();
                listener.Stop();
            }
        }
    }
}
