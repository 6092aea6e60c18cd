/*
 * Provides static helpers for single HTTP requests and for extracting regex group 1. Every request
 * shares one static CookieContainer, so cookies set by one call are sent on later calls.
 * GetResponse clears the WinINet cache entry and disables caching, so each call goes to the
 * server.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Cache;
using System.Text.RegularExpressions;
using System.IO;


namespace UpdateApp
{
    public class HttpHelper
    {

        public static CookieContainer CookieContainers = new CookieContainer();
        private static string IE7 = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.1; InfoPath.2; .NET CLR 2.0.50727; .NET CLR 3.0.04506.648; .NET CLR 3.5.21022; .NET4.0C; .NET4.0E)";
        private static RequestCachePolicy rcp = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

        [DllImport("wininet.dll", EntryPoint = "DeleteUrlCacheEntry", CharSet = CharSet.Auto)]
        public static extern bool DeleteUrlCacheEntry(String lpszUrlName);
        /// <summary>
        /// 获取正则表达式内容
        /// </summary>
        /// <param name="pattern">正则表达式</param>
        /// <param name="source">源代码</param>
        /// <returns>正则表达式内容</returns>
        public static string GetRegexString(string pattern, string source)
        {
            Regex regex = new Regex(pattern);
            // Returns group 1 of the first match, or an empty string when nothing matches.
            return regex.Match(source).Groups[1].Value;
        }
        public static string[] GetRegexStrings(string pattern, string source)
        {
            MatchCollection matches = new Regex(pattern).Matches(source);

            // Pattern id=(\d+) on "id=1 id=2" yields ["1", "2"].
            string[] values = new string[matches.Count];

            for (int i = 0; i < matches.Count; i++)
            {
                values[i] = matches[i].Groups[1].Value;
            }

            return values;

        }

        /// <summary>
        /// Puts the body in responsetext and returns the status. Any exception, including HTTP
        /// error statuses raised by GetResponse, returns ExpectationFailed and leaves responsetext
        /// unchanged.
        /// </summary>
        public static HttpStatusCode GetResponse(ref string responsetext, string url, string method, string data, string referer)
        {
            try
            {
                DeleteUrlCacheEntry(url);
                HttpWebRequest hwr = (HttpWebRequest)HttpWebRequest.Create(url);
                hwr.KeepAlive = true;
                hwr.Method = method.ToUpper();
                hwr.AllowAutoRedirect = true;
                hwr.CookieContainer = CookieContainers;
                hwr.Referer = referer;
                hwr.UserAgent = IE7;
                hwr.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                // The timeout is in milliseconds, which makes it 6 seconds.
                hwr.Timeout = 6000;
                hwr.CachePolicy = rcp;

                // A body is sent only for POST with non-null data. ASCII encoding turns non-ASCII
                // characters into '?'.
                if (method.ToUpper() == "POST" && data != null)
                {

                    ASCIIEncoding encoding = new ASCIIEncoding();
                    byte[] bytes = encoding.GetBytes(data);
                    hwr.ContentLength = bytes.Length;
                    hwr.ContentType = "application/x-www-form-urlencoded";

                    Stream requestStream = hwr.GetRequestStream();

                    requestStream.Write(bytes, 0, bytes.Length);
                    requestStream.Close();
                }

                // The body is decoded as UTF-8 whatever charset the response declares.
                Encoding encodingCode = Encoding.GetEncoding("UTF-8");
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)hwr.GetResponse())
                {
                    responsetext = new StreamReader(httpWebResponse.GetResponseStream(), encodingCode).ReadToEnd();
                    return httpWebResponse.StatusCode;
                }
            }
            catch (Exception)
            {
                return HttpStatusCode.ExpectationFailed;
            }

        }
    }
}
