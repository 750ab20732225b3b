/*
 * Sends JSON HTTP requests to a server with a fixed set of headers: a token-based Authorization
 * value, a fixed user agent and acceptance of gzip or deflate replies. Call<T> issues a GET and
 * deserialises a 200 body into T, while Call issues a GET and only reports the status. The two
 * Post overloads send a UTF-8 JSON body; the second compresses it with gzip and adds a user id
 * header. Every method picks a proxy from the current account in the same way. Exceptions escape
 * from both Call methods, while both Post methods catch them, log them and return false.
 */
using GarleVik.Log;
using GarleVik.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;

namespace GarleVik.Network
{
    public static class RestCaller
    {
        /// <summary>
        /// Joined after a fixed prefix to form the Authorization header of every request.
        /// </summary>
        private const string Token = "YOUR_API_TOKEN";
        private const string HostName = "host-name";
        /// <summary>
        /// Sent as the User-Agent of every request.
        /// </summary>
        private const string UserAgentVersion = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
        private static PelvatorProxy lastPelvatorProxy;
        private const string AgentVersion = "agent-version";

        /// <summary>
        /// obj stays default unless the server answers 200; customHeaders may be null or empty, and
        /// logger is optional.
        /// </summary>
        public static HttpStatusCode Call<T>(string endpoint, out T obj, Dictionary<string, string> customHeaders, ILogger logger = null)
        {
            obj = default;
            var request = WebRequest.Create(new Uri(endpoint)) as HttpWebRequest;
            // The whole request gets two seconds; a timeout surfaces as a WebException thrown to
            // the caller.
            request.Timeout = 2000;
            request.ContentType = "application/json";
            request.Accept = "application/json, application/*+json";
            // Lets the framework inflate compressed replies, matching the Accept-Encoding header
            // sent next.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
            request.Headers.Add(HttpRequestHeader.Authorization, "{raw}." + Token);
            request.UserAgent = UserAgentVersion;

            if (customHeaders != null && customHeaders.Count > 0)
            {
                foreach (var pair in customHeaders)
                {
                    request.Headers.Add(pair.Key, pair.Value);
                }
            }
            // The LocalSystem and domain usernames are different, so request to machine name 
            var machineName = Environment.MachineName;
            // Accounts whose name contains the machine name or "SYSTEM" use the stored
            // PelvatorProxy settings; every other account uses the system's configured proxy.
            if (Environment.UserName.Contains(machineName)
                || Environment.UserName.Contains("SYSTEM"))
            {
                var proxy = JsonUtils.GetJsonObject<PelvatorProxy>();
                // Without a stored Ip, the request keeps its default proxy settings.
                if (proxy.Ip != null)
                {
                    request.Proxy = new WebProxy(proxy.Ip, proxy.Port);
                }
            }
            else
            {
                request.Proxy = WebRequest.GetSystemWebProxy();
            }
            // GetResponse sends the request; HTTP error statuses and network failures raise a
            // WebException here instead of returning.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var statusCode = response.StatusCode;
                // Any non-200 status that GetResponse returns rather than throws, such as 204, is
                // logged and returned with obj left at default.
                if (!HttpStatusCode.OK.Equals(statusCode))
                {
                    logger?.Error($"Invalid responce {statusCode}");
                    return statusCode;
                }
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var objText = reader.ReadToEnd();
                    logger?.Debug("Got from server:[endpoint=" + endpoint + ",response=" + objText + "]");
                    var jsonSettings = new JsonSerializerSettings();
                    // Nulls in the reply leave T's defaults in place, and members that T lacks are
                    // skipped instead of failing deserialisation.
                    jsonSettings.NullValueHandling = NullValueHandling.Ignore;
                    jsonSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
                    obj = JsonConvert.DeserializeObject<T>(objText, jsonSettings);
                }
                return statusCode;
            }
        }

        /// <summary>
        /// Uses the same request setup as Call&lt;T&gt; but has no logger and no result: the body
        /// is read and discarded, and only the status is returned.
        /// </summary>
        public static HttpStatusCode Call(string endpoint, Dictionary<string, string> customHeaders)
        {
            var request = WebRequest.Create(new Uri(endpoint)) as HttpWebRequest;
            request.Timeout = 2000;
            request.ContentType = "application/json";
            request.Accept = "application/json, application/*+json";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
            request.Headers.Add(HttpRequestHeader.Authorization, "{raw}." + Token);
            request.UserAgent = UserAgentVersion;

            if (customHeaders != null && customHeaders.Count > 0)
            {
                foreach (var pair in customHeaders)
                {
                    request.Headers.Add(pair.Key, pair.Value);
                }
            }

            // The LocalSystem and domain usernames are different, so request to machine name 
            var machineName = Environment.MachineName;
            if (Environment.UserName.Contains(machineName)
                || Environment.UserName.Contains("SYSTEM"))
            {
                var proxy = JsonUtils.GetJsonObject<PelvatorProxy>();
                if (proxy.Ip != null)
                {
                    request.Proxy = new WebProxy(proxy.Ip, proxy.Port);
                }
            }
            else
            {
                request.Proxy = WebRequest.GetSystemWebProxy();
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var statusCode = response.StatusCode;
                if (!HttpStatusCode.OK.Equals(statusCode))
                {
                    return statusCode;
                }
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    reader.ReadToEnd();
                }
                return statusCode;
            }
        }

        /// <summary>
        /// Posts content uncompressed with a ten-second timeout and adds host-name and
        /// agent-version headers; it returns true only for a 200 reply, and false for any other
        /// status or any exception.
        /// </summary>
        public static bool Post(string endpoint, string content, ILogger logger)
        {
            try
            {
                var request = WebRequest.Create(new Uri(endpoint)) as HttpWebRequest;
                request.Timeout = 10000;
                request.ContentType = "application/json";
                request.Accept = "application/json, application/*+json";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                request.Headers.Add(HttpRequestHeader.Authorization, "{raw}." + Token);
                // The host-name header carries the machine name, or an empty string if that is
                // null.
                request.Headers.Add(HostName, Environment.MachineName ?? String.Empty);
                request.Headers.Add(AgentVersion, GetAgentVersion());
                request.UserAgent = UserAgentVersion;

                // The LocalSystem and domain usernames are different, so request to machine name 
                var machineName = Environment.MachineName;
                if (Environment.UserName.Contains(machineName)
                    || Environment.UserName.Contains("SYSTEM"))
                {
                    var proxy = JsonUtils.GetJsonObject<PelvatorProxy>();
                    if (proxy.Ip != null)
                    {
                        request.Proxy = new WebProxy(proxy.Ip, proxy.Port);
                    }
                }
                else
                {
                    request.Proxy = WebRequest.GetSystemWebProxy();
                }

                request.Method = "POST";
                var byteArray = Encoding.UTF8.GetBytes(content);
                // The length is the UTF-8 byte count, not the string length; "é" is one char but
                // two bytes.
                request.ContentLength = byteArray.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(byteArray, 0, byteArray.Length);
                // Only 200 counts as success; HTTP error statuses throw and end in the catch
                // below.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var statusCode = response.StatusCode;
                    return HttpStatusCode.OK.Equals(statusCode);
                }
            }
            catch (Exception e)
            {
                // logger is used here without a null check, so callers must pass one.
                logger.Error("POST " + endpoint + " exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Works like the other Post, but with a fifteen-second timeout, a user-uuid header and a
        /// gzip-compressed body declared through Content-Encoding.
        /// </summary>
        public static bool Post(string endpoint, string userUuid, string content, ILogger logger)
        {
            try
            {
                var request = WebRequest.Create(new Uri(endpoint)) as HttpWebRequest;
                request.Timeout = 15000;
                request.ContentType = "application/json";
                request.Accept = "application/json, application/*+json";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip,deflate");
                request.Headers.Add(HttpRequestHeader.Authorization, "{raw}." + Token);
                request.Headers.Add(HostName, Environment.MachineName ?? String.Empty);
                request.Headers.Add("user-uuid", userUuid);
                request.Headers.Add(AgentVersion, GetAgentVersion());
                // Tells the server that the body is gzip data; this must match the compression
                // done below.
                request.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
                request.UserAgent = UserAgentVersion;

                // The LocalSystem and domain usernames are different, so request to machine name 
                var machineName = Environment.MachineName;
                if (Environment.UserName.Contains(machineName)
                    || Environment.UserName.Contains("SYSTEM"))
                {
                    var proxy = JsonUtils.GetJsonObject<PelvatorProxy>();
                    if (proxy.Ip != null)
                    {
                        request.Proxy = new WebProxy(proxy.Ip, proxy.Port);
                    }
                }
                else
                {
                    request.Proxy = WebRequest.GetSystemWebProxy();
                }

                request.Method = "POST";
                var byteArray = Encoding.UTF8.GetBytes(content);

                using (var memoryStream = new MemoryStream())
                {
                    // Disposing the GZipStream before ToArray flushes the final compressed block
                    // and footer; reading the memory stream inside this block would give
                    // incomplete data.
                    using (var gzStream = new GZipStream(memoryStream, CompressionMode.Compress))
                    {
                        gzStream.Write(byteArray, 0, byteArray.Length);
                    }

                    byteArray = memoryStream.ToArray();
                }
                // The length is that of the compressed bytes, since those are what is written.
                request.ContentLength = byteArray.Length;
                using (var stream = request.GetRequestStream())
                    stream.Write(byteArray, 0, byteArray.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var statusCode = response.StatusCode;
                    return HttpStatusCode.OK.Equals(statusCode);
                }
            }
            catch (Exception e)
            {
                logger.Error("POST " + endpoint + " exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the assembly version without its last part, or an empty string if reading it
        /// fails.
        /// </summary>
        private static string GetAgentVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var index = version.LastIndexOf('.');
                return version.Remove(index);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
