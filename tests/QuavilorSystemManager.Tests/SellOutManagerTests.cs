using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using RegistryServer;
using TalroZa.SellOut;
using Xunit;

namespace QuavilorSystemManager.Tests
{
    public class SellOutManagerTests
    {
        /// <summary>
        /// Static, so the listener starts once and its devices outlive each test. A test that needs
        /// an empty Heartbeats list clears it itself.
        /// </summary>
        private static readonly DeviceRegistryServer server = StartServer();

        private static DeviceRegistryServer StartServer()
        {
            DeviceRegistryServer registryServer = new DeviceRegistryServer(TestHttpServer.FreePort(), "7", "02:00", "04:00");
            registryServer.Start();
            return registryServer;
        }

        public SellOutManagerTests()
        {
            TestRegistry.Reset();
            // Prefix ends in a slash. serverUrl is set without one, in the same form as
            // TestHttpServer.Url.
            SellOutInfo.serverUrl = server.Prefix.TrimEnd('/');
        }

        /// <summary>TryAddDevice is async void: waits up to ten seconds for its outcome.</summary>
        private static bool Poll(Func<bool> done)
        {
            // Up to 100 waits of 100 ms. The last done() call still gives the result when the loop
            // ends by timeout.
            for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(100); }
            return done();
        }

        private static DateTime StoredTime(string name)
        {
            // HeartBeat and Retry are stored as yyyyMMddHHmm strings, so any seconds are dropped.
            return DateTime.ParseExact((string)TestRegistry.Get(name), "yyyyMMddHHmm", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TryAddDevice_RegistersThePcAndStoresTheNextHeartBeat()
        {
            // The server was started with a cycle of 7 and the range 02:00 to 04:00, so the stored
            // heartbeat must fall seven UTC days on, inside that window.
            DateTime day = DateTime.UtcNow.AddDays(7).Date;
            SellOutManager.Instance.TryAddDevice();

            Assert.True(Poll(() => TestRegistry.Get("IsAdded") != null));
            lock (server) { Assert.Equal(TestRegistry.MachineGuid, (string)server.Devices[TestRegistry.MachineGuid].Element("uniqueNumber")); }
            // IsAdded is eight digits, an underscore, then the hash code of the GUID string.
            Assert.Matches("^[0-9]{8}_" + TestRegistry.MachineGuid.GetHashCode() + "$", (string)TestRegistry.Get("IsAdded"));
            Assert.InRange(StoredTime("HeartBeat"), day.AddHours(2), day.AddHours(4));
        }

        [Fact]
        public async Task TryAddDevice_SendsADueHeartBeatAndStoresTheNext()
        {
            lock (server) { server.Devices[TestRegistry.MachineGuid] = new System.Xml.Linq.XElement("deviceVO"); server.Heartbeats.Clear(); }
            TestRegistry.Set(TestRegistry.Settings, "IsAdded", "20260101_" + TestRegistry.MachineGuid.GetHashCode());
            // A stored time in the past makes the heartbeat due at once.
            TestRegistry.Set(TestRegistry.Settings, "HeartBeat", "202601010000");

            SellOutManager.Instance.TryAddDevice();

            Assert.True(Poll(() => StoredTime("HeartBeat") > DateTime.UtcNow));
            lock (server) { Assert.Equal(new[] { TestRegistry.MachineGuid }, server.Heartbeats); }

            // Each answer gives its connection back, or a later heartbeat finds none free.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("AUTH_2001", (await SellOutManager.Instance.AddDevice(null, true)).resultCode);
                Assert.Equal("0", (await SellOutManager.Instance.AddDevice(null, true)).resultCode);
            }
        }

        [Fact]
        public async Task AddDevice_FollowsTheServersErrorReplies()
        {
            // Status 400 with an errorVO body stands in for each server error in turn.
            using (TestHttpServer errors = new TestHttpServer { Status = 400 })
            {
                SellOutInfo.serverUrl = errors.Url;

                errors.Body = "<errorVO><code>DIR_1000</code><retryPeriod>-1</retryPeriod></errorVO>";
                Assert.Null(await SellOutManager.Instance.AddDevice(null));
                Assert.Equal(1, TestRegistry.Get("DoNotRetry"));

                errors.Body = "<errorVO><code>DIR_1101</code><retryPeriod>6</retryPeriod></errorVO>";
                Assert.Null(await SellOutManager.Instance.AddDevice(null));
                // A retryPeriod of 6 stores a time six hours on. The stored minutes drop seconds,
                // so the value may be up to a minute low; the two-minute margin allows for that
                // and for test run time.
                Assert.InRange(StoredTime("Retry"), DateTime.UtcNow.AddHours(6).AddMinutes(-2), DateTime.UtcNow.AddHours(6));

                errors.Body = "<errorVO><code>DIR_9999</code></errorVO>";
                // With no retryPeriod, AddDevice returns a result instead of null.
                Assert.Equal("8002", (await SellOutManager.Instance.AddDevice(null)).resultCode);
            }
        }

        [Fact]
        public void TryAddDevice_StopsQuietlyAtEachSetupGate()
        {
            // Each entry breaks one condition of the set-up PC that Reset restores. In order: the
            // image state, the EULA file, the EULA agreement, the do-not-retry flag, a Retry time
            // still ahead, and the machine GUID.
            Action[] gates =
            {
                () => TestRegistry.Set(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState", "IMAGE_STATE_UNDEPLOYABLE"),
                () => TestRegistry.Delete(TestRegistry.Settings, "EULA"),
                () => TestRegistry.Set(TestRegistry.Settings, "EULAAgree", 0),
                () => TestRegistry.Set(TestRegistry.Settings, "DoNotRetry", 1),
                () => TestRegistry.Set(TestRegistry.Settings, "Retry", DateTime.UtcNow.AddHours(1).ToString("yyyyMMddHHmm")),
                () => TestRegistry.Delete(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            };
            int requests;
            // Counting before the calls means the final compare sees only requests made by the
            // calls below.
            lock (server) { requests = server.Lines.Count; }

            foreach (Action gate in gates)
            {
                TestRegistry.Reset();
                gate();
                SellOutManager.Instance.TryAddDevice();
            }
            // A gate that let the call through would reach the server within this wait.
            Thread.Sleep(1000);
            Assert.Null(TestRegistry.Get("IsAdded"));
            lock (server) { Assert.Equal(requests, server.Lines.Count); }
        }
    }
}
