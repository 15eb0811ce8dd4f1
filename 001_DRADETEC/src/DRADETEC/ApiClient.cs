using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using App.Strings;

namespace DRADETEC
{

    public class ApiClient
    {
        public static async Task<string> SendRequestAsync(string method, Dictionary<string, object> data)
        {
            // This writes into the caller's dictionary and overwrites any entry already under that
            // key, so the caller sees the change after the call.
            data[StringPool.GetString175()] = method;
            var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, StringPool.GetString176());
            using (var client = new HttpClient())
            {
                // Each call builds its own HttpClient, so the header is set fresh every time
                // rather than piling up on a shared instance.
                client.DefaultRequestHeaders.UserAgent.ParseAdd(StringPool.GetString177());
                var response = await client.PostAsync(Global.ServerAPIs, content);
                // The body is returned whatever the status code. Network failures surface as
                // exceptions to the caller.
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// The result depends only on the current UTC second. Two calls within the same second
        /// return the same value.
        /// </summary>
        public static string GenerateSecretCode()
        {
            long unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 always gives 32 bytes, whatever the length of the timestamp text.
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(unixTime.ToString()));
                return BitConverter.ToString(hash).Replace(StringPool.GetString0(), StringPool.GetString1()).ToLower();
            }
        }
    }
}
