using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xunit;

namespace ObsaDex.KeyValidation.Tests
{
    /// <summary>
    /// Starts the activation server's stand-in, runs the example against it once with the right
    /// keys, and stops the stand-in after the tests.
    /// </summary>
    public sealed class ActivationServerFixture : IDisposable
    {
        private const string ApiPublicKey = "public-key";
        public const string ApiSecretKey = "secret-key";
        private readonly string _certificatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pem");
        private readonly string _proxy;
        private readonly Process _server;

        public string SignedRun { get; }

        public ActivationServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            _proxy = "http://127.0.0.1:" + port;
            _server = Start(Path.Combine("stubs", "ActivationServer"), "ActivationServer.dll", port, _certificatePath, ApiPublicKey, ApiSecretKey);
            _server.StandardOutput.ReadLine();
            SignedRun = RunExample(ApiSecretKey);
        }

        /// <summary>
        /// What the example prints, as a host run with HTTPS_PROXY and SSL_CERT_FILE naming the stand-in.
        /// </summary>
        public string RunExample(string apiSecretKey)
        {
            // The arguments follow the example's usage order: public key, secret key, licence key,
            // product, version, unique id and days since install.
            using (var example = Start("example", "ObsaDex.KeyValidation.Example.dll", ApiPublicKey, apiSecretKey, "KEY-1", "ObsaDex", "1.0", "machine-1", "3"))
            {
                // Starting the read before WaitForExit keeps a full output pipe from stalling the
                // child. If the run is killed after 60 seconds, the result holds whatever was
                // printed up to then.
                var output = example.StandardOutput.ReadToEndAsync();
                if (!example.WaitForExit(60000))
                {
                    example.Kill();
                }
                return output.Result;
            }
        }

        public static string OutputFolder(string project)
        {
            // Swaps the test project's path segment for another project's, such as
            // .../tests/ObsaDex.KeyValidation.Tests/bin/Debug/<framework>/ becoming
            // .../example/bin/Debug/<framework>/. This holds only while every project builds to
            // the same layout.
            return AppContext.BaseDirectory.Replace(Path.Combine("tests", "ObsaDex.KeyValidation.Tests"), project);
        }

        /// <summary>
        /// Runs a program of this repository from its own output folder, built like this test project.
        /// </summary>
        private Process Start(string project, string assembly, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(OutputFolder(project), assembly));
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.Environment["HTTPS_PROXY"] = _proxy;
            startInfo.Environment["SSL_CERT_FILE"] = _certificatePath;
            return Process.Start(startInfo);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
            File.Delete(_certificatePath);
        }
    }

    public class EndToEndTests : IClassFixture<ActivationServerFixture>
    {
        private readonly ActivationServerFixture _fixture;

        public EndToEndTests(ActivationServerFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void TheStandInRefusesTheKey()
        {
            Assert.Contains("Key validation: Invalid", _fixture.SignedRun);
        }

        [Fact]
        public void AFirstRunWithAKeyIsReported()
        {
            Assert.Contains("First run with key: Success", _fixture.SignedRun);
        }

        [Fact]
        public void AFirstRunWithoutAKeyIsReported()
        {
            Assert.Contains("First run without key: Success", _fixture.SignedRun);
        }

        [Fact]
        public void TheLibraryLoadsTheStubsFromItsOwnResources()
        {
            // None of the three assemblies may sit beside the example. A run that still gives a
            // status must therefore have loaded them some other way.
            foreach (var dependency in new[] { "DynamicJson.dll", "ObsaDex.CloudServices.SecureApi.dll", "ObsaDex.DependencyInjection.dll" })
            {
                Assert.False(File.Exists(Path.Combine(ActivationServerFixture.OutputFolder("example"), dependency)), dependency);
            }
            Assert.Contains("Key validation: Invalid", _fixture.SignedRun);
        }

        [Fact]
        public void TheLoaderAnswersAMissingAssemblyAskedForOnManyThreadsAtOnce()
        {
            // Running the module constructor makes ModuleInitializer attach the loader in this
            // test process before the loads below.
            RuntimeHelpers.RunModuleConstructor(typeof(ObsaDex.KeyValidation.Validation.KeyValidator).Module.ModuleHandle);
            for (var i = 0; i < 100; i++)
            {
                var name = "Missing" + i;
                // Eight simultaneous loads of each of 100 names that do not exist. Each load must
                // fail with exactly FileNotFoundException and no other exception type.
                var loads = Enumerable.Range(0, 8).Select(_ => Task.Run(() => Assembly.Load(name))).ToArray();
                foreach (var load in loads)
                {
                    Assert.IsType<FileNotFoundException>(Assert.ThrowsAny<Exception>(() => load.GetAwaiter().GetResult()));
                }
            }
        }

        [Fact]
        public void AWrongSecretKeyGivesAServerErrorFromThe401()
        {
            var output = _fixture.RunExample("wrong-" + ActivationServerFixture.ApiSecretKey);

            Assert.Contains("Key validation: ServerError", output);
            Assert.Contains("First run with key: ServerError", output);
            Assert.Contains("First run without key: ServerError", output);
        }
    }
}
