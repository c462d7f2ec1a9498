/*
 * Wraps the calls this program makes to a remote JSON HTTP API whose address comes from
 * application settings. Each public method builds a new HttpClient through GenerateClient, which
 * sets the base address and the license-key headers, and then sends one GET, PUT or POST. Request
 * bodies are model objects serialized with Json.NET. The license-key lookup deserializes its
 * reply, while the other calls return the raw response body. Exceptions raised while sending or
 * reading are caught inside each method, so callers receive null, or -1 for the time call. No
 * state is kept between calls, and settings are read again on every request.
 */
using EcuSimulator.API.Models;
using EcuSimulator.Properties;
using EcuSimulator.Utilities;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EcuSimulator.API
{
    public class ApiClient
    {
        public static HttpClient GenerateClient()
        {
            HttpClient client = new HttpClient
            {
                BaseAddress = new Uri(Settings.Default.ApiServerUrl)
            };

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("key", Settings.Default.LicenseKey);
            // The hash header is computed by Utils.GetHashString over the license key followed by
            // a fixed suffix, so it changes whenever the key changes.
            client.DefaultRequestHeaders.Add("hash", Utils.GetHashString(Settings.Default.LicenseKey + "HASH_SALT_PLACEHOLDER"));
            return client;
        }

        /// <summary>
        /// Returns the deserialized record, or null for any of these cases: a non-2xx status, a
        /// thrown request or read error, malformed JSON (the exception is caught and logged), or a
        /// body of JSON null. The value is concatenated into the path exactly as given, with no
        /// escaping.
        /// </summary>
        public static async Task<LicenseKeyDetails> GetLicenseKey(string value)
        {
            LicenseKeyDetails details = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 1)))
                {
                    HttpResponseMessage response = await client.GetAsync("api/simulator_key/" + value).ConfigureAwait(false);
                    // IsSuccessStatusCode is true only for 200–299. For example, a 404 returns
                    // null without any log entry, so a missing key and an unreachable server both
                    // give null, and only the log tells them apart.
                    if (response.IsSuccessStatusCode)
                    {
                        String resultJson = await response.Content.ReadAsStringAsync();
                        // By default, Json.NET matches properties by name without regard to case.
                        // Fields missing from the JSON keep their defaults: 0, false, or a null
                        // Features list.
                        details = JsonConvert.DeserializeObject<LicenseKeyDetails>(resultJson);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return details;
        }

        /// <summary>
        /// Sends the whole serialized record to a path built from key.Key and returns the response
        /// body on a 2xx status, otherwise null. A null key throws inside the try, where it is
        /// caught and logged, and the method returns null.
        /// </summary>
        public static async Task<String> UpdateLicenseKey(LicenseKeyDetails key)
        {
            String result = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    // This StringContent overload sends Content-Type "application/json;
                    // charset=utf-8".
                    StringContent content = new StringContent(JsonConvert.SerializeObject(key), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PutAsync("api/simulator_key/" + key.Key, content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return result;
        }

        /// <summary>
        /// CreateFwUpdateLog, CreateHardware and CreateHardwareMovementLog below follow the same
        /// pattern: POST the JSON body, return the response text on 2xx, otherwise return null, and
        /// log only thrown errors.
        /// </summary>
        public static async Task<String> CreateSoftwareUpdateLog(SoftwareUpdateLog log)
        {
            String result = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    StringContent content = new StringContent(JsonConvert.SerializeObject(log), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync("api/software_update_log", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return result;
        }

        public static async Task<String> CreateFwUpdateLog(FirmwareUpdateLog log)
        {
            String result = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    StringContent content = new StringContent(JsonConvert.SerializeObject(log), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync("api/hardware_update_log", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return result;
        }

        public static async Task<String> CreateHardware(HardwareDetails details)
        {
            String result = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    StringContent content = new StringContent(JsonConvert.SerializeObject(details), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync("api/simulator_hardware", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return result;
        }

        public static async Task<String> CreateHardwareMovementLog(HardwareMovementLog log)
        {
            String result = null;
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    StringContent content = new StringContent(JsonConvert.SerializeObject(log), Encoding.UTF8, "application/json");

                    HttpResponseMessage response = await client.PostAsync("api/hardware_movement_log", content).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        result = await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                ErrorLog.LogError("Unable to connect to the API Server");
            }

            return result;
        }

        /// <summary>
        /// Gets the current time from the server. It returns -1 on any failure, so callers must
        /// check for -1 before using the value as a time. Its failure is not logged, since
        /// ErrorLog.LogError itself asks for this time.
        /// </summary>
        public static async Task<long> GetCurrentUnixTime()
        {
            HttpClient client = GenerateClient();

            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(new TimeSpan(0, 0, 5)))
                {
                    HttpResponseMessage response = await client.GetAsync("api/date").ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        String value = await response.Content.ReadAsStringAsync();
                        // Only this inner catch handles a 2xx body that is not a number, and it
                        // returns -1 without writing debug output. Int64.Parse accepts surrounding
                        // whitespace, so " 12345\n" gives 12345, but a quoted JSON string such as
                        // "\"12345\"" gives -1.
                        try
                        {
                            return Int64.Parse(value);
                        }
                        catch (Exception)
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message + "\n" + e.StackTrace);
                return -1;
            }
        }
    }
}
