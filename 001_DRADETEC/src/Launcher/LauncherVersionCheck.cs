using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using App.Strings;
using DRADETEC;

namespace Launcher
{
    class LauncherVersionCheck
    {
        /// <summary>
        /// This is built once, when the type is first used, from whatever Global.ServerAPIs holds
        /// at that moment.
        /// </summary>
        private static readonly string VersionUrl = Global.ServerAPIs + StringPool.GetString2();

        public static async Task RunAsync()
        {
            // Failures are logged and swallowed. Global.ActualLauncher then keeps its previous
            // value.
            try
            {
                await FetchActualLauncherAsync();
            }
            catch (Exception ex)
            {
                Global.WriteLine(String.Format(StringPool.GetString178(), ex, ex.Message));
            }
        }

        private static async Task<int> FetchActualLauncherAsync()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                string responseContent = await httpClient.GetStringAsync(VersionUrl);
                dynamic responseKey = JsonConvert.DeserializeObject(responseContent);
                // This throws if the key is missing or the value can't be converted to an int.
                // RunAsync catches it.
                Global.ActualLauncher = Convert.ToInt32(responseKey[StringPool.GetString180()]);
            }
            // The return value is always 1 and carries no result.
            return 1;
        }
    }
}
