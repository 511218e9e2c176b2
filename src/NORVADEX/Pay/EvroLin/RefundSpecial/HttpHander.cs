/*
 * Forwards a GET to the OnlineUrl service, with method as the path segment and the URL-encoded
 * parameters as the query. The dictionary is sorted, so keys appear in order. The body comes back
 * decoded as UTF-8.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace NORVADEX.Pay.EvroLin.RefundSpecial
{
    /// <summary>把请求转给线上服务(appSettings OnlineUrl)</summary>
    public class HttpHander
    {
        public string HttpGet(SortedDictionary<string, string> parameters, string method)
        {
            // For example, {a: "1", b: "x y"} gives a=1&b=x+y.
            string query = string.Join("&",
                parameters.Select(p => HttpUtility.UrlEncode(p.Key) + "=" + HttpUtility.UrlEncode(p.Value)));
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(ConfigurationManager.AppSettings.Get("OnlineUrl") + "/" + method + "?" +
                                             query);
            }
        }
    }
}
