/*
 * Wraps voucher XML as the xml field of a JSON object, posts it to the chosen T+ base URL plus
 * credence, and returns the reply as compact JSON text.
 */
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PayBLL;

namespace NORVADEX.Pay.EvroLin.TplusDev
{
    /// <summary>T+ 凭证接口</summary>
    public class TPlusInterface
    {
        /// <summary>把凭证发往T+服务器(mode 为 "Test" 时发往测试服务器),返回其应答</summary>
        public string CreateCredence(string xmlData, string mode)
        {
            // Only the exact, case-sensitive "Test" selects TPlusTestUrl; any other mode, null
            // included, uses TPlusUrl.
            string url = ConfigurationManager.AppSettings.Get(mode == "Test" ? "TPlusTestUrl" : "TPlusUrl");
            return PayLogHelper.PostJson(url + "credence", new JObject { ["xml"] = xmlData })
                .ToString(Formatting.None);
        }
    }
}
