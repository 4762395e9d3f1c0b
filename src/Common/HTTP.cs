/*
 * Fetches a URL with an HTTP GET and returns the whole response body as one string. Caller headers
 * and gzip decompression are optional, and any failure surfaces as an exception from WebRequest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace BrilaLix.hyperDroid.Common
{
    public class HTTP
    {
        public class Client
        {
            /*
             * GETs the url with the given headers and returns the body; throws on failure.
             */
            public static String Get(String url, Dictionary<String, String> headers, bool gzip)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                if (headers != null) {
                    foreach (KeyValuePair<String, String> header in headers) {
                        // Set replaces any existing value for that header name, so a later
                        // duplicate key overwrites an earlier one.
                        req.Headers.Set(header.Key, header.Value);
                    }
                }
                if (gzip) {
                    req.AutomaticDecompression = DecompressionMethods.GZip;
                }
                // GetResponse throws a WebException on a non-success status; the using blocks
                // dispose the reader and response even if reading fails.
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream())) {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
