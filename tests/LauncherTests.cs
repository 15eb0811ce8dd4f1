using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using App.Strings;
using DRADETEC;
using GameServer;
using Launcher;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The launcher's own classes against the game server's stand-in, which each test starts on
    /// the pool's addresses. The tests of one class run one at a time, so they never share a port.
    /// </summary>
    public class LauncherTests
    {
        private static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>
        /// What LoginPage and Global.LoginPlayer send: the typed password turned into the value
        /// that the player logs in with, then the login. Returns the login's status.
        /// </summary>
        private static async Task<string> LogIn(string name, string password)
        {
            string value = (string)JObject.Parse(await ApiClient.SendRequestAsync("Authenticator", new Dictionary<string, object>
            {
                { "password", password },
                { "param", ApiClient.GenerateSecretCode() }
            }))["password"];
            string reply = await ApiClient.SendRequestAsync(StringPool.GetString183(), new Dictionary<string, object>
            {
                { StringPool.GetString181(), name },
                { StringPool.GetString63(), value },
                { StringPool.GetString182(), ApiClient.GenerateSecretCode() }
            });
            return (string)JObject.Parse(reply)["status"];
        }

        [Fact]
        public async Task TipsComeAsTenParts()
        {
            using (new Server(Data))
            {
                string response = await ApiClient.SendRequestAsync(StringPool.GetString198(), new Dictionary<string, object>
                {
                    { StringPool.GetString182(), ApiClient.GenerateSecretCode() }
                });

                Assert.Equal(10, response.Split('<').Length);
            }
        }

        [Fact]
        public async Task KnownPlayerLogsIn()
        {
            using (new Server(Data))
            {
                Assert.Equal(StringPool.GetString185(), await LogIn("tester", "letmein"));
            }
        }

        [Fact]
        public async Task LauncherVersionComesFromTheServer()
        {
            // Starting at 0 means the check passes only if RunAsync stores the server's version,
            // unless LauncherVersion is itself 0.
            Global.ActualLauncher = 0;
            using (new Server(Data))
            {
                await LauncherVersionCheck.RunAsync();
            }

            Assert.Equal(Global.LauncherVersion, Global.ActualLauncher);
        }

        [Fact]
        public async Task LauncherVersionStaysWhenTheServerIsDown()
        {
            Global.ActualLauncher = -1;

            // No Server is started, so nothing answers the request and the value must stay -1.
            await LauncherVersionCheck.RunAsync();

            Assert.Equal(-1, Global.ActualLauncher);
        }

        [Fact]
        public async Task StatusQueryGivesThePlayersAndHostName()
        {
            using (new Server(Data))
            {
                // The login adds the name to this Server's logged-in set, which the status reply
                // counts, so players read "1"; the host name comes from status.json.
                await LogIn("tester", "letmein");

                var result = new UdpStatusQuery(GlobalInfo.Instance.ServerIP, ushort.Parse(GlobalInfo.Instance.ServerPort), 'i', false).ReceiveStatus(true);

                Assert.Equal("1", result[StringPool.GetString64()]);
                Assert.Equal("Stand-in server", result[StringPool.GetString66()]);
            }
        }

        [Fact]
        public void StatusQueryWithNothingListeningIsEmpty()
        {
            ushort port;
            // Port 0 lets the system pick a free port, and closing the probe frees it again, so
            // most likely nothing answers there.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = (ushort)((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            }

            // LauncherPage.ShowServerStatus shows the server as offline when the keys are missing.
            Assert.Empty(new UdpStatusQuery(GlobalInfo.Instance.ServerIP, port, 'i', false).ReceiveStatus(true));
        }

        [Fact]
        public void SecretCodeIsTheHashOfTheCurrentSecond()
        {
            long second;
            string code;
            // The loop retries when the second ticks over while the code is made, so the second
            // and the code belong to the same second.
            do
            {
                second = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                code = ApiClient.GenerateSecretCode();
            }
            while (second != DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(second.ToString()))), code);
        }
    }
}
