/*
 * Decides whether metrics may run by finding the machine's country from its public IP address and
 * checking it against two country lists. The nested helper first fetches the external IP with an
 * HMAC-MD5 request header and hashes that IP with a salt. It then refreshes the geo-location
 * endpoint from a redirect service and queries that endpoint with the IP and hash, reading the
 * first CountryCode from the XML reply. The endpoint lives in a static field, so each refresh
 * affects later lookups. CanRunMetrics blocks the calling thread on this async chain and treats
 * any lookup failure as not allowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Ixvevo.Bridge.Server.Services.HttpHelper.HttpEmbargoHelper
{
    public class GeoMapping
    {
        /// <summary>
        /// Returns true only when the lookup succeeds and the code is in neither list; for example
        /// "IR" passes the metrics list but fails the embargo check, giving false. An empty code,
        /// returned when the reply holds no CountryCode, passes both checks and gives true.
        /// </summary>
        public bool CanRunMetrics()
        {

            string country;
            try
            {
                // Blocks synchronously on the async lookup; network errors, non-OK statuses and
                // XML parse errors all land in the catch and yield false.
                country = LookupCountry().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return false;
            }

            if (!IsMetricCollectionAllowed(country))
            {
                return false;
            }
            if (IsEmbargoCountry(country))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Upper-cases non-blank results so both list checks compare uppercase codes; blank results
        /// come back unchanged.
        /// </summary>
        public static async Task<string> LookupCountry()
        {
            GeoMappingHelper geoMappingHelper = new GeoMappingHelper();
            string country = await geoMappingHelper.GetCountryBasedOnExternalIP();

            if (!string.IsNullOrWhiteSpace(country))
            {
                country = country.ToUpperInvariant();
            }

            return country;
        }

        /// <summary>
        /// Membership is tested on an uppercased copy of the input, so "cn" matches "CN" and
        /// returns false.
        /// </summary>
        public static bool IsMetricCollectionAllowed(string countryCode)
        {
            ArrayList iobInteractiveUsageHaltCountries;

            iobInteractiveUsageHaltCountries = new ArrayList() { "DE","KP", "KR", "RC","CN" };

            if (iobInteractiveUsageHaltCountries.Contains(countryCode.ToUpper()))
                return false;
            else
                return true;
        }

        /// <summary>
        /// Simply the inverse of CheckNetAccessAllowed, so both methods share one disallowed list.
        /// </summary>
        public static bool IsEmbargoCountry(string countryCode)
        {
            return !CheckNetAccessAllowed(countryCode);
        }



        // Allow or Disallow internet access for an individual country 
        public static bool CheckNetAccessAllowed(string twoLetterCountryCode)
        {

            string[] disallowedCountries = new string[] { "CU", "IR", "KP", "SY", "SD" };

            try
            {
                // Blank or null input skips the list and counts as allowed; otherwise a
                // case-insensitive match returns false.
                if (!string.IsNullOrWhiteSpace(twoLetterCountryCode) && disallowedCountries.Contains(twoLetterCountryCode.ToUpperInvariant()))
                {
                    return false;
                }
            }
            catch (Exception)
            {

            }

            return true;
        }



        /// <summary>
        /// Keeps its endpoints in static fields, so a URL replaced by UpdateGeoSvcEndpoint is seen
        /// by every instance and by later calls.
        /// </summary>
        private class GeoMappingHelper
        {
            static string endPointExternalIP_HP = @"http://ip-echo.example/ip";
            private static readonly Mutex m_lock_customerInfo = new Mutex();
            /// <summary>
            /// Default base URL, used until a redirect lookup succeeds; the IP and its hash are
            /// appended as path segments, so the value needs a trailing slash.
            /// </summary>
            static string endPointGeoLocation = @"http://geo-service.example/services/geoLocation/";


            /// <summary>
            /// Request the HP service which is in charge of detecting user's country to get an updated URL
            /// </summary>
            internal async Task UpdateGeoSvcEndpoint()
            {
                string getEndPointUrlForGeoLocation = @"http://redirect-service.example/jumpstation?bd=all&c=none&locale=*&pf=all&s=GeoLocation&tp=Cheshire";
                HttpClient http = new HttpClient();

                try
                {
                    // Parses the JSON into a dynamic object and reads GeoLocation.url; if the
                    // request or the member access throws, the empty catch keeps the previous
                    // endpoint.
                    dynamic jumpstation = JsonConvert.DeserializeObject<object>(await http.GetStringAsync(getEndPointUrlForGeoLocation));

                    endPointGeoLocation = (string)jumpstation.GeoLocation.url;
                }
                catch (Exception)
                {
                }
                finally
                {
                    http.Dispose();
                }
            }





            /// <summary>
            /// The IP is needed for both the hash and the query path, and the endpoint refresh must
            /// finish before the URL is built. Returns the first CountryCode under any GeoLocation
            /// element, or an empty string for a blank body or no matches; non-OK statuses throw.
            /// </summary>
            internal async Task<string> GetCountryBasedOnExternalIP()
            {
                try
                {
                    IDictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("HPDevice", CalculateHMACMd5("HPANDROID!", "<hmac-key>"));



                    string externalIP = await GetExternalIP(headers, endPointExternalIP_HP);



                    string externalIPHash = GetExternalIPHash(externalIP);
                    await UpdateGeoSvcEndpoint();
                    using HttpClient http = new HttpClient();

                    using HttpResponseMessage httpResponse = await http.GetAsync(endPointGeoLocation + externalIP + "/" + externalIPHash);

                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        string strResult = await httpResponse.Content.ReadAsStringAsync();
                        if (!string.IsNullOrWhiteSpace(strResult))
                        {
                            // Descendants finds GeoLocation elements at any depth; an element
                            // without CountryCode contributes a null entry.
                            IEnumerable<string> geoInfos = XDocument.Parse(strResult).Descendants("GeoLocation").Select(geoInfo => (string)geoInfo.Element("CountryCode"));

                            if (geoInfos.Count() > 0)
                            {
                                return geoInfos.First();
                            }
                        }
                    }
                    else
                    {
                        throw new Exception("server return status code : " + httpResponse.StatusCode.ToString());
                    }
                }
                catch (Exception)
                {
                    // Rethrows with the original stack trace, so callers see the first failure
                    // unchanged.
                    throw;
                }

                return string.Empty;
            }








            /// <summary>
            /// Blank message or key yields an empty string instead of a hash; otherwise the 16-byte
            /// digest becomes 32 lowercase hex characters once the dashes are removed.
            /// </summary>
            private static string CalculateHMACMd5(string message, string key)
            {
                if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(key))
                {
                    return string.Empty;
                }

                var encoding = new System.Text.UTF8Encoding();

                HMACMD5 hmac = new HMACMD5(encoding.GetBytes(key));
                return BitConverter.ToString(hmac.ComputeHash(encoding.GetBytes(message))).Replace("-", "").ToLower();
            }

            /// <summary>
            /// Copies every header onto this client's defaults. An OK response returns the trimmed
            /// body with newlines stripped, a blank OK body returns an empty string, and any other
            /// status throws with both the code and the body in the message.
            /// </summary>
            private async Task<string> GetExternalIP(IDictionary<string, string> headerDictionary, string endPointExternalIP)
            {
                using HttpClient http = new HttpClient();
                foreach (KeyValuePair<string, string> keyValuePair in headerDictionary)
                {
                    http.DefaultRequestHeaders.Add(keyValuePair.Key, keyValuePair.Value);
                }
                using HttpResponseMessage httpResponse = await http.GetAsync(endPointExternalIP);
                if (httpResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string strResult = await httpResponse.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(strResult))
                    {
                        // Removing newlines and then trimming turns a body ending in a line break
                        // into the bare address text.
                        if (strResult.Contains("\n"))
                        {
                            strResult = strResult.Replace("\n", "");
                        }
                        return strResult.Trim();
                    }
                }
                else
                {
                    string statusCode = httpResponse.StatusCode.ToString();
                    string responseMsg = await httpResponse.Content.ReadAsStringAsync();
                    throw new Exception("server return status code : " + statusCode + ", response message : " + responseMsg);
                }

                return string.Empty;
            }

            private string GetExternalIPHash(string externalIP)
            {
                // Appends a fixed salt to the IP, MD5-hashes the UTF-8 bytes and formats them as
                // 32 lowercase hex characters, which form the last path segment of the
                // geo-location request.
                string plainText = externalIP + "<ip-hash-salt>";

                HashAlgorithm hasher = HashAlgorithm.Create("MD5");
                byte[] plainBytes = System.Text.Encoding.UTF8.GetBytes(plainText);

                return BitConverter.ToString(hasher.ComputeHash(plainBytes)).Replace("-", "").ToLower();
            }
        }
    }
}
