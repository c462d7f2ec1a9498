/*
 * Tests ApiClient against ApiServerStandIn on a loopback port, and against the same port with
 * nothing listening. Each instance swaps the global Settings.Default.ApiServerUrl in its
 * constructor and puts it back in Dispose. Because the tests share that setting, they depend on
 * the assembly-wide DisableTestParallelization set in FrameTests.cs.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EcuSimulator.API;
using EcuSimulator.API.Models;
using EcuSimulator.Properties;
using EcuSimulator.Utilities;
using Xunit;

namespace EcuSimulator.Tests
{
    /// <summary>
    /// Each test points the ApiServerUrl setting at a free loopback port, with the stand-in
    /// started there or nothing listening.
    /// </summary>
    public class ApiClientTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the setting before
        /// it is overwritten.
        /// </summary>
        private readonly string previousUrl = Settings.Default.ApiServerUrl;
        private readonly int port = FreePort();

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public ApiClientTests()
        {
            Settings.Default.ApiServerUrl = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            Settings.Default.ApiServerUrl = previousUrl;
        }

        /// <summary>
        /// The 20-second limit makes a hung call fail the test instead of blocking the run. If the
        /// task faulted, Result rethrows its exception wrapped in an AggregateException.
        /// </summary>
        private static T Within<T>(Task<T> call)
        {
            Assert.True(call.Wait(TimeSpan.FromSeconds(20)), "the call did not return");
            return call.Result;
        }

        [Fact]
        public void LicenceKeyIsRefusedSoTheCheckGoesOnToActivation()
        {
            using (new ApiServerStandIn(port))
            {
                Assert.Null(Within(ApiClient.GetLicenseKey("ABCD-1234")));
                Assert.Null(Within(ApiClient.UpdateLicenseKey(new LicenseKeyDetails { Key = "ABCD-1234", Status = true, EndDate = 4102469999000 })));
            }
        }

        [Fact]
        public void CurrentTimeIsTheServers()
        {
            using (new ApiServerStandIn(port))
            {
                long before = Utils.GetCurrentDateMillis();
                long time = Within(ApiClient.GetCurrentUnixTime());
                // The range is widened by one second on each side of the two local readings, to
                // allow for the round trip and the server's own clock read.
                Assert.InRange(time, before - 1000, Utils.GetCurrentDateMillis() + 1000);
            }
        }

        [Fact]
        public void HardwareMovementLogDeliversItsFieldsByName()
        {
            using (ApiServerStandIn server = new ApiServerStandIn(port))
            {
                string response = Within(ApiClient.CreateHardwareMovementLog(new HardwareMovementLog
                {
                    SerialNumber = "SN0001", Key = "KEY-1", DateMoved = 1700000000000, Comments = "First Time Connection"
                }));

                Assert.NotNull(response);
                // Single also proves that the client posted exactly one record.
                var record = Assert.Single(server.Records["hardware_movement_log"]);
                // Each field is read by its model property name from the JSON the client posted.
                Assert.Equal("SN0001", (string)record["SerialNumber"]);
                Assert.Equal("KEY-1", (string)record["Key"]);
                Assert.Equal(1700000000000, (long)record["DateMoved"]);
                Assert.Equal("First Time Connection", (string)record["Comments"]);
            }
        }

        [Fact]
        public void UnreachableServiceGivesNullAndLogsTheError()
        {
            // The error log persists across tests and runs, so the existing lines are counted
            // first.
            int linesBefore = File.Exists(ErrorLog.ErrorLogFile) ? File.ReadAllLines(ErrorLog.ErrorLogFile).Length : 0;

            Assert.Null(Within(ApiClient.GetLicenseKey("ABCD-1234")));
            // An unreachable server gives -1 for the time. Together, the two calls must add
            // exactly one line to the error log.
            Assert.Equal(-1, Within(ApiClient.GetCurrentUnixTime()));

            string[] lines = File.ReadAllLines(ErrorLog.ErrorLogFile);
            Assert.Equal(linesBefore + 1, lines.Length);
            Assert.Equal("-1: Unable to connect to the API Server", lines[lines.Length - 1]);
        }
    }
}
