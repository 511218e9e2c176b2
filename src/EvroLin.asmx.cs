/*
 * Exposes the payment, query, refund, cancel, face-auth and member-balance operations as ASMX web
 * methods that cashier clients call with a company code (cpnId) and region code (area). Most
 * methods follow the same path: remap one company code, set the process-wide TLS protocol set on
 * ServicePointManager, log the request through Submit.Log, then build a PayWebSubmit from the
 * arguments and return the result of one of its operations. Many methods catch exceptions and turn
 * them into a WU_ROOT XML envelope that carries the escaped message; methods without a try let
 * failures reach the caller as SOAP faults. Two admin methods require the VerifyKey constant.
 * GetDecryptedConfig reads the DES-encrypted channel configuration that Redis database 13 holds
 * under "cpnId_area". TestChannel reads the dated PayV2_Params_InStr log, turns each line into a
 * ChannelProbe through ParseParamsInStr, and runs PayWebSubmit.Pay once for each payment channel
 * it finds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Services;
using System.Xml;
using System.Xml.Linq;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PayBLL;
using PayBLL._Base;
using PayBLL.NXPay;
using PayModel.Base;
using Utility.StackExchangeRedis;
using NORVADEX.Pay.EvroLin.NoPay;
using NORVADEX.Pay.EvroLin.RefundSpecial;
using NORVADEX.Pay.EvroLin.TplusDev;

namespace PayWeb
{
    /// <summary>
    /// EvroLin 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [System.Web.Services.WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class EvroLin : System.Web.Services.WebService
    {
        /// <summary>
        /// Read from AppSettings each time a service instance is created; a missing or empty
        /// setting gives "0". RefundByDeviceNo compares it with "1" to choose between refunding
        /// locally and the other branch.
        /// </summary>
        public string IsOnline =
            String.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("IsOnline"))
                ? "0"
                : ConfigurationManager.AppSettings.Get("IsOnline");

        // 管理类接口的固定校验密钥
        private const string VerifyKey = "YOUR_VERIFY_KEY";

        /// <summary>
        /// Passes the two arguments straight to SubmitTest.HandlePay and reports success in every
        /// case where that call returns. An exception from HandlePay is not caught here, so it
        /// reaches the caller as a SOAP fault.
        /// </summary>
        [WebMethod(Description = "农信测试")]
        public string HelloWorld(string authocde, string orderid)
        {
            new SubmitTest().HandlePay(authocde, orderid);
            return "执行成功";
        }

        /// <summary>
        /// 查询并解密指定企业+区域的支付配置;forceRefresh 为 true 时先清除缓存再重新加载。
        /// </summary>
        [WebMethod(Description = "查询并解密指定企业+区域的支付配置（用于确认配置是否更新成功）")]
        public string GetDecryptedConfig(string cpnId, string area, string key, bool forceRefresh = false)
        {
            try
            {
                // The key is checked before anything else, so a request with a wrong key never
                // touches the cache or the configuration loader. The comparison is exact and
                // case-sensitive.
                if (key != VerifyKey)
                {
                    return JsonConvert.SerializeObject(
                        new { success = false, msg = "非法请求：key 验证失败" });
                }

                if (string.IsNullOrEmpty(cpnId) || string.IsNullOrEmpty(area))
                {
                    return JsonConvert.SerializeObject(
                        new { success = false, msg = "企业代码(cpnId)和区域代码(area)不能为空" });
                }

                // Reads the same IsOnline setting as the class field, with the same "0" default,
                // and passes it to GetActCfg so the configuration is loaded for the matching
                // environment.
                string isOnline = string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("IsOnline"))
                    ? "0"
                    : ConfigurationManager.AppSettings.Get("IsOnline");
                // Tells the caller where the configuration came from. It stays "cache" only when
                // forceRefresh is false and the Redis read below returns a non-empty value on the
                // first try.
                string source = "cache";
                if (forceRefresh)
                {
                    // The cache key is cpnId and area joined by an underscore in Redis database
                    // 13, for example cpnId "A1" with area "02" gives "A1_02". The entry is
                    // deleted before GetActCfg runs, so the read below sees only what that call
                    // leaves behind.
                    new CsRedisHelper(13).KeyDelete(cpnId + "_" + area);
                    PayLogHelper.GetActCfg(cpnId, area, isOnline);
                    source = "refreshed";
                }

                // Reads the encrypted configuration string. Every cache access in this method uses
                // a new CsRedisHelper on database 13, so the delete, the load and the reads all
                // target the same database.
                string cipherConfig = new CsRedisHelper(13).StringGet(cpnId + "_" + area);
                // A cache miss gets one reload attempt. If the value is still empty after that,
                // rawConfig becomes "" and the response reports hasConfig false rather than an
                // error.
                if (string.IsNullOrEmpty(cipherConfig))
                {
                    PayLogHelper.GetActCfg(cpnId, area, isOnline);
                    cipherConfig = new CsRedisHelper(13).StringGet(cpnId + "_" + area);
                    source = "refreshed";
                }

                // Decryption with Const.DESKEY is skipped for an empty cache value, so
                // DecryptByDES is never given empty input here.
                string rawConfig = string.IsNullOrEmpty(cipherConfig)
                    ? ""
                    : DESEncrypt.DecryptByDES(cipherConfig, Const.DESKEY);

                JObject result = new JObject();
                result["success"] = true;
                result["cpnId"] = cpnId;
                result["area"] = area;
                result["source"] = source;
                result["hasConfig"] = !string.IsNullOrEmpty(rawConfig);
                result["rawConfig"] = rawConfig;

                JToken actCfg = null;
                // The decrypted text is parsed as JSON only so the response can also show it as
                // structured data. If the text is not valid JSON, ActCfg is null, but rawConfig
                // still carries the plain text for inspection.
                if (!string.IsNullOrEmpty(rawConfig))
                {
                    try
                    {
                        actCfg = JToken.Parse(rawConfig);
                    }
                    catch
                    {
                        actCfg = null;
                    }
                }

                result["ActCfg"] = actCfg;
                // A successful lookup returns indented JSON. Every error path returns a compact
                // object with only success and msg.
                return result.ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Any failure in Redis access, configuration loading or DES decryption ends up
                // here and is reported as success false with the exception message. No log entry
                // is written.
                return JsonConvert.SerializeObject(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>
        /// 通道连通性检测。
        /// <para>步骤:定位 logs/PayLogs/PayV2_Params_InStr{日期}.log
        /// → 筛选出匹配企业+区域的交易请求记录(同 auth_type 取第一条) → 用其中的 auth_type/organ/device 等参数,
        /// 以固定的过期付款码(130833419122968535)发起支付验证,逐条返回结果与耗时。</para>
        /// </summary>
        [WebMethod(Description = "一键检测通道连通性(读取本地PayV2_Params_InStr日志，用固定过期付款码发起支付验证，不真实扣款)")]
        public string TestChannel(string cpnId, string area, string key, string date = "")
        {
            try
            {
                // Uses the same VerifyKey gate as GetDecryptedConfig, so these admin methods share
                // a single secret.
                if (key != VerifyKey)
                {
                    return JsonConvert.SerializeObject(
                        new { success = false, msg = "非法请求：key 验证失败" });
                }

                if (string.IsNullOrEmpty(cpnId) || string.IsNullOrEmpty(area))
                {
                    return JsonConvert.SerializeObject(
                        new { success = false, msg = "企业代码(cpnId)与区域代码(area)不能为空" });
                }

                // When no date is given, today's date in yyyy-MM-dd format is used. A date the
                // caller supplies goes into the file name unchanged, so it must use the same
                // format or the file will not be found.
                string logDate = string.IsNullOrEmpty(date) ? DateTime.Now.ToString("yyyy-MM-dd") : date;
                // The log path is built relative to the application base directory. For example, a
                // date of 2024-01-05 resolves to logs/PayLogs/PayV2_Params_InStr2024-01-05.log
                // under that directory.
                string logPath = AppDomain.CurrentDomain.BaseDirectory + "logs/PayLogs/PayV2_Params_InStr" +
                                 logDate + ".log";

                if (!File.Exists(logPath))
                {
                    return JsonConvert.SerializeObject(
                        new { success = false, msg = "未找到日志文件:" + logPath });
                }

                // 解析日志:只取匹配当前企业+区域、且含完整参数的记录,同 auth_type 取第一条
                var probes = new List<ChannelProbe>();
                // HashSet.Add returns false for an auth type it has already seen, so only the
                // first matching line in file order is kept for each channel. Example: lines with
                // auth types A, B and A give two probes, A from the first line and B.
                var authTypeSeen = new HashSet<string>();
                foreach (string rawLine in File.ReadAllLines(logPath, Encoding.UTF8))
                {
                    // Each line goes through three filters. Blank lines, lines the parser rejects
                    // (it returns null), and lines for another company or region are skipped
                    // before the duplicate check. The company and region must match exactly,
                    // including case.
                    if (string.IsNullOrWhiteSpace(rawLine)) continue;
                    ChannelProbe probe = ParseParamsInStr(rawLine);
                    if (probe == null) continue;
                    if (probe.CpnId != cpnId || probe.Area != area) continue;
                    // ParseParamsInStr already returns null when OrderId or AuthType is missing,
                    // so this check repeats that rule at the point where probes are filtered.
                    if (string.IsNullOrEmpty(probe.OrderId) || string.IsNullOrEmpty(probe.AuthType)) continue;
                    if (!authTypeSeen.Add(probe.AuthType)) continue;
                    probes.Add(probe);
                }

                // An empty match is reported as success true with probeCount 0. The caller can
                // therefore tell "no traffic logged for this company and region" apart from a key,
                // argument or file error.
                if (probes.Count == 0)
                {
                    return JsonConvert.SerializeObject(
                        new { success = true, msg = "未匹配到该企业+区域的交易记录", probeCount = 0 });
                }

                var results = new List<object>();

                foreach (ChannelProbe probe in probes)
                {
                    // A new Stopwatch is started for each probe and covers both building
                    // PayWebSubmit and the Pay call, so durationMs includes any configuration
                    // loading the constructor does.
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    string payResult;
                    bool reachable;
                    try
                    {
                        // The amounts, store, device, operator and goods come from the logged
                        // request. The payment code is the fixed literal instead of the logged
                        // one. The "0" flag and empty certificate argument match the synchronous
                        // PayV2 path, so the probe takes the same route as a normal PayV2 request.
                        PayWebSubmit submit = new PayWebSubmit(
                            probe.AuthType, probe.OrderId, probe.Subject,
                            probe.Money, probe.DiscountableMoney, "130833419122968535",
                            probe.RecOrgan, probe.RecDevice, probe.RecMan,
                            probe.GoodsInfo, cpnId, area, "0", "");
                        
                        // reachable is true whenever Pay returns without throwing, even if the
                        // returned text reports a refusal from the channel. The channel's own
                        // answer is kept in result for the caller to read.
                        payResult = submit.Pay();
                        reachable = true;
                    }
                    catch (Exception ex)
                    {
                        // The outer and inner exception messages are joined with no separator. An
                        // exception without an inner exception adds nothing after the outer
                        // message.
                        payResult = ex.Message + ex.InnerException?.Message;
                        reachable = false;
                    }

                    sw.Stop();

                    results.Add(new
                    {
                        authType = probe.AuthType,
                        orderId = probe.OrderId,
                        organ = probe.RecOrgan,
                        reachable = reachable,
                        durationMs = sw.ElapsedMilliseconds,
                        result = payResult
                    });
                }

                // The response lists one entry per probe in file order, and count equals the
                // number of distinct auth types found.
                return JsonConvert.SerializeObject(
                    new { success = true, msg = "检测完成", count = results.Count, results = results },
                    Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                // Errors raised outside the probe loop land here, for example when reading the log
                // file fails. Failures inside a single Pay call do not; they are recorded on that
                // probe and the loop goes on.
                return JsonConvert.SerializeObject(new { success = false, msg = ex.Message });
            }
        }

        /// <summary>解析一行 PayV2_Params_InStr 日志记录
        /// (格式:--k1:v1--k2:v2...,冒号兼容全角),返回关键支付参数。</summary>
        private ChannelProbe ParseParamsInStr(string line)
        {
            try
            {
                // Starts with an empty probe; any key not found on the line leaves its property
                // null, or 0 for the amounts.
                ChannelProbe probe = new ChannelProbe();
                // Splitting on "--" turns "Auth_type：X--orderid:1---Port:9" into "Auth_type：X",
                // "orderid:1" and "-Port:9". The leftover dash from a triple dash is removed when
                // the key is extracted, and empty pieces are skipped.
                string[] pairs = line.Split(new string[] { "--" }, StringSplitOptions.None);
                foreach (string pair in pairs)
                {
                    if (string.IsNullOrWhiteSpace(pair)) continue;
                    int idxHalf = pair.IndexOf(':');
                    int idxFull = pair.IndexOf('：');
                    // A piece with neither a half-width nor a full-width colon carries no key and
                    // is ignored.
                    if (idxHalf < 0 && idxFull < 0) continue;

                    string key;
                    string value;
                    // Whichever colon comes first separates the key from the value, so a value may
                    // itself contain colons. Example: "subject：a:b" has its full-width colon
                    // before the half-width one, giving key "subject" and value "a:b".
                    if (idxFull >= 0 && (idxHalf < 0 || idxFull < idxHalf))
                    {
                        key = pair.Substring(0, idxFull).Trim();
                        // Values are kept untrimmed, so any spaces in the log line stay in the
                        // value passed to PayWebSubmit.
                        value = pair.Substring(idxFull + 1);
                    }
                    else
                    {
                        // Only this branch strips leading dashes from the key. That is how "-Port"
                        // from a triple-dash separator still matches "Port" below.
                        key = pair.Substring(0, idxHalf).TrimStart('-').Trim();
                        value = pair.Substring(idxHalf + 1);
                    }

                    // Key matching is case-sensitive and exact. Keys logged but not listed here,
                    // such as authcode, are dropped, which is why the probe pays with a fixed code
                    // rather than the logged one.
                    switch (key)
                    {
                        case "Auth_type": probe.AuthType = value; break;
                        case "orderid": probe.OrderId = value; break;
                        case "subject": probe.Subject = value; break;
                        // A money value that does not parse as an int leaves 0, because TryParse
                        // sets its out value to 0 on failure. The probe then pays with amount 0
                        // instead of being rejected.
                        case "money": int.TryParse(value, out int money); probe.Money = money; break;
                        case "discountableMoney":
                            int.TryParse(value, out int discountMoney);
                            probe.DiscountableMoney = discountMoney;
                            break;
                        case "organ": probe.RecOrgan = value; break;
                        case "device": probe.RecDevice = value; break;
                        case "man": probe.RecMan = value; break;
                        case "goodsinfo": probe.GoodsInfo = value; break;
                        // The region code is logged under the key "Port", and TestChannel compares
                        // this property with its area argument.
                        case "Port": probe.Area = value; break;
                        case "CpnId": probe.CpnId = value; break;
                    }
                }

                // A line without both an order id and an auth type gives null, and the caller
                // skips it.
                return string.IsNullOrEmpty(probe.OrderId) || string.IsNullOrEmpty(probe.AuthType)
                    ? null
                    : probe;
            }
            catch
            {
                // Any unexpected exception during parsing also gives null, so one malformed line
                // cannot stop TestChannel from reading the rest of the file.
                return null;
            }
        }

        [WebMethod(Description = "注册应用到中央控制器")]
        public string RegisterApply(string authocde, string orderid)
        {
            // Registration depends only on whether a "register" entry exists in DataCache. This
            // method does not set that entry itself, so the register call runs again on every
            // request until something else sets it.
            if (DataCache.GetCache("register") == null)
            {
                TimeJobHe.register(CustomParameterHelper.ErpCpnId);
                return "执行成功";
            }

            return "应用已经注册";
        }

        /// <summary>
        /// Version 1.0 payment, kept as a wrapper. It passes money as both the total and the
        /// discountable amount to PayV2, which repeats the company remapping and TLS setup and
        /// turns errors into the XML envelope.
        /// </summary>
        [WebMethod(Description = "支付1.0")]
        public string Pay(string order_id, string subject, int money, string auth_type, string auth_code,
            string rec_organ,
            string rec_device, string rec_man, string goods_info, string cpnId, string area)
        {
            // Requests for company code 001717 are handled under code 000138. The same remapping
            // appears at the start of most methods in this class.
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }
            // ServicePointManager.SecurityProtocol is global to the application domain. Setting it
            // here changes the protocols offered by every later outgoing HTTPS connection in the
            // process, not only this request.
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string vercertificate_count = "";

            if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["vercertificate_count"]))
            {
                vercertificate_count = HttpContext.Current.Request.QueryString["vercertificate_count"];
            }
            else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["vercertificate_count"]))
            {
                vercertificate_count = HttpContext.Current.Request.Form["vercertificate_count"];
            }

            return PayV2(order_id, subject, money, money, auth_type, auth_code, rec_organ,
                rec_device, rec_man, goods_info, cpnId, area);
        }

        /// <summary>
        /// Version 3.0 payment is asynchronous. It records the request, hands the payment to a
        /// thread-pool task, and returns right away without waiting for the channel.
        /// </summary>
        [WebMethod(Description = "支付3.0")]
        public string PayV3(string order_id, string subject, int money, string auth_type, string auth_code,
            string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            // 获取顾客证件号（从HttpContext.Request参数中读取）
            string vercertificate_count = "";
            // The certificate count is read from the request here, before the task starts. The
            // background lambda runs on a pool thread where the request context is not available,
            // so it captures this local value instead.
            if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["vercertificate_count"]))
            {
                vercertificate_count = HttpContext.Current.Request.QueryString["vercertificate_count"];
            }
            else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["vercertificate_count"]))
            {
                vercertificate_count = HttpContext.Current.Request.Form["vercertificate_count"];
            }

            // The log text uses the "key:value" pieces joined by "--" that ParseParamsInStr reads,
            // with a full-width colon after Auth_type and a triple dash before Port.
            string os = "Auth_type：" + auth_type + "--orderid:" + order_id + "--subject:" + subject +
                        "--money:" + money.ToString() + "--authcode:" + auth_code + "--organ:" + rec_organ +
                        "--device:" + rec_device + "--man:" + rec_man + "--goodsinfo:" + goods_info + "---Port:" +
                        area + "--CpnId:" + cpnId;
            // The request is logged before the background work starts, so it is recorded even if
            // the task fails.
            Submit.Log("PayV3", "收银请求---" + os);

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            // 将支付请求放到后台线程执行，HTTP请求立即返回
            Task.Run(() =>
            {
                // The whole payment runs inside this try because an exception in a fire-and-forget
                // task has no caller to receive it. Without the catch, the failure would go
                // unnoticed.
                try
                {
                    // Unlike PayV2, this passes "1" as the mode flag and 0 as the discountable
                    // amount. The request's own money is used as the total.
                    PayWebSubmit sub = new PayWebSubmit(auth_type, order_id, subject, money, 0, auth_code, rec_organ,
                        rec_device,
                        rec_man, goods_info, cpnId, area, "1", vercertificate_count);
                    // The channel result goes only to the PayV3_Success log. The caller has
                    // already received "OK" and never sees this value.
                    string result = sub.Pay();
                    Submit.Log("PayV3_Success", "订单:" + order_id + ", 结果:" + result);
                }
                catch (Exception ex)
                {
                    Submit.Log("PayV3_Error", "订单:" + order_id + ", 异常:" + ex.ToString());

                    // 邮件告警，让人工及时介入处理
                    try
                    {
                        // The alert email is sent inside its own try, so a mail failure cannot
                        // throw out of the background task after the error has already been
                        // logged.
                        PayLogHelper.SendEmail("【紧急】PayV3异步支付异常",
                            "订单:" + order_id + ", 企业:" + cpnId + ", 区域:" + area + ", 异常:" + ex.ToString());
                    }
                    catch
                    {
                        /* 预防邮件发送失败导致二次异常 */
                    }
                }
            });

            // "OK" means the request was accepted, not that the payment succeeded. The actual
            // outcome is only in the logs and in whatever a later query reports.
            return "OK";
        }

        [WebMethod(Description = "支付2.0")]
        public string PayV2(string order_id, string subject, int money, int discountableMoney, string auth_type,
            string auth_code,
            string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId, string area)
        {
            // The try wraps every step, including the remapping and the request reads, so any
            // failure comes back as the XML error envelope rather than a SOAP fault.
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                string vercertificate_count = "";

                // The query string is checked first; a form field of the same name is used only
                // when the query value is missing or empty. If neither is present, an empty string
                // is passed on.
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["vercertificate_count"]))
                {
                    vercertificate_count = HttpContext.Current.Request.QueryString["vercertificate_count"];
                }
                else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["vercertificate_count"]))
                {
                    vercertificate_count = HttpContext.Current.Request.Form["vercertificate_count"];
                }

                Submit.Log("Systemerrorlog",
                    "收银请求---PayV2---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);

                // The "0" mode flag marks a synchronous payment whose result is returned directly.
                // PayV3 passes "1" for its background path.
                PayWebSubmit sub = new PayWebSubmit(auth_type, order_id, subject, money, discountableMoney, auth_code,
                    rec_organ,
                    rec_device, rec_man, goods_info, cpnId, area, "0", vercertificate_count);
                return sub.Pay();
            }
            catch (Exception ex)
            {
                // The failure envelope reports CODE 200 with the title 系统异常, so clients must read
                // TITLE and MESSAGE to detect the error. SecurityElement.Escape keeps the message
                // from breaking the XML; for example "a<b&c" becomes "a&lt;b&amp;c".
                string webservicexmlstr =
                      "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                      "<TYPE>REMOTEACCESS</TYPE>" +
                      "<CODE>200</CODE>" +
                      "<TITLE>系统异常</TITLE>" +
                      "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        /// <summary>
        /// Follows the same path as PayV2, with the same arguments and "0" mode flag, but writes a
        /// different log label. The type of verification is decided by auth_type inside
        /// PayWebSubmit.
        /// </summary>
        [WebMethod(Description = "抖音核销接口")]
        public string Verification(string order_id, string subject, int money, int discountableMoney, string auth_type,
            string auth_code,
            string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                string vercertificate_count = "";
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["vercertificate_count"]))
                {
                    vercertificate_count = HttpContext.Current.Request.QueryString["vercertificate_count"];
                }
                else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["vercertificate_count"]))
                {
                    vercertificate_count = HttpContext.Current.Request.Form["vercertificate_count"];
                }


                Submit.Log("Systemerrorlog",
                    "收银请求---Verification---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);
                PayWebSubmit sub = new PayWebSubmit(auth_type, order_id, subject, money, discountableMoney, auth_code,
                    rec_organ,
                    rec_device, rec_man, goods_info, cpnId, area, "0", vercertificate_count);
                return sub.Pay();
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "查询2.0")]
        public string Inquire(string order_id, string pay_nd, string auth_type, string rec_organ, string cpnId,
            string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "收银请求---Inquire---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);
                // extparms is read only from the query string, not from form fields. A missing
                // value becomes "" before it is passed on.
                string extparms = HttpContext.Current.Request.QueryString["extparms"];
                // This query uses an empty device and false as the last argument. Inquirepolling
                // passes the real device and true, which is the only difference between the two
                // methods.
                PayWebSubmit sub = new PayWebSubmit(order_id, pay_nd, auth_type, rec_organ, "", cpnId, area,
                    string.IsNullOrEmpty(extparms) ? "" : extparms, false);
                return sub.Inquire();
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }


        [WebMethod(Description = "查询2.0")]
        public string Inquirepolling(string order_id, string pay_nd, string auth_type, string rec_organ,
            string rec_device, string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "收银请求---Inquire---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);
                string extparms = HttpContext.Current.Request.QueryString["extparms"];
                // Identical to Inquire apart from forwarding rec_device and passing true as the
                // final constructor argument.
                PayWebSubmit sub = new PayWebSubmit(order_id, pay_nd, auth_type, rec_organ, rec_device, cpnId, area,
                    string.IsNullOrEmpty(extparms) ? "" : extparms, true);
                return sub.Inquire();
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }


        [WebMethod(Description = "退款2.0")]
        public string Refund(string refund_id, string order_id, string pay_nd, int money, int refund_fee,
            string auth_type,
            string rec_organ, string rec_device, string rec_man, string reason, string rfkey, string cpnId,
            string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                // goods_info is not a SOAP parameter. It is read from the query string, then the
                // form, and defaults to the JSON empty array "[]" when neither source has a value.
                string goods_info = "[]";
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["goods_info"]))
                {
                    goods_info = HttpContext.Current.Request.QueryString["goods_info"];
                }
                else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["goods_info"]))
                {
                    goods_info = HttpContext.Current.Request.Form["goods_info"];
                }

                Submit.Log("Systemerrorlog",
                    "收银请求---Refund---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area +
                    ",---rfkey:" + rfkey);
                // The final false separates this refund from Refundpolling, which builds the same
                // PayWebSubmit with true.
                PayWebSubmit sub = new PayWebSubmit(refund_id, order_id, pay_nd, money, refund_fee, auth_type, rec_organ,
                    rec_device, rec_man, reason, rfkey, cpnId, area, goods_info, false);
                return sub.Refund();
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "退款2.0")]
        public string Refundpolling(string refund_id, string order_id, string pay_nd, int money, int refund_fee,
            string auth_type, string rec_organ, string rec_device, string rec_man, string reason, string rfkey,
            string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                string goods_info = "[]";
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["goods_info"]))
                {
                    goods_info = HttpContext.Current.Request.QueryString["goods_info"];
                }
                else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["goods_info"]))
                {
                    goods_info = HttpContext.Current.Request.Form["goods_info"];
                }

                Submit.Log("Systemerrorlog",
                    "收银请求---Refund---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area +
                    ",---rfkey:" + rfkey);
                // Same as Refund except for the trailing true passed to PayWebSubmit.
                PayWebSubmit sub = new PayWebSubmit(refund_id, order_id, pay_nd, money, refund_fee, auth_type, rec_organ,
                    rec_device, rec_man, reason, rfkey, cpnId, area, goods_info, true);
                return sub.Refund();
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        /// <summary>
        /// This method never contacts a channel. Whatever arguments it receives, it logs and
        /// returns the fixed "撤销功能关闭" envelope; the arguments are used only for the order id in the
        /// log.
        /// </summary>
        [WebMethod(Description = "撤销2.0")]
        public string Cancelpolling(string auth_type, string order_id, string rec_organ, string rec_device,
            string rec_man, string pay_nd, string cancel_Id, int money, string rfkey, string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;

                // 关闭撤销功能
                string result = "<WU_ROOT>" +
                                "<BODY>" +
                                "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                                "<TYPE>REMOTEACCESS</TYPE>" +
                                "<CODE>200</CODE>" +
                                "<TITLE>撤销功能关闭</TITLE>" +
                                "<MESSAGE>撤销功能关闭</MESSAGE>" +
                                "</HEAD>" +
                                "</BODY>" +
                                "</WU_ROOT>";
                
                // The fixed reply is logged under Cancel_Out together with the order id. The log
                // text carries the 系统异常 label even though no exception occurred.
                Submit.Log("Cancel_Out", order_id + "--系统异常：" + result);
                return result;
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "撤销2.0")]
        public string Cancel(string auth_type, string order_id, string rec_organ, string rec_device, string rec_man,
            string pay_nd, string cancel_Id, int money, string rfkey, string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "收银请求---Cancel---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);
                // A cancel is performed only when the IsCancel app setting is exactly "1" or
                // auth_type equals the one listed literal. A missing setting returns null, which
                // fails the comparison, so the closed envelope is returned.
                if ((ConfigurationManager.AppSettings.Get("IsCancel") == "1") || (auth_type == "0100086018"))
                {
                    // The trailing false is the same final flag used by the non-polling Inquire
                    // and Refund.
                    return new PayWebSubmit(auth_type, order_id, rec_organ, rec_device, rec_man, pay_nd, cancel_Id,
                        money,
                        rfkey, cpnId, area, false).Cancel();
                }
                else
                {
                    string webservicexmlstr =
                        "<WU_ROOT>" +
                        "<BODY>" +
                        "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                        "<TYPE>REMOTEACCESS</TYPE>" +
                        "<CODE>200</CODE>" +
                        "<TITLE>撤销功能关闭</TITLE>" +
                        "<MESSAGE>撤销功能关闭</MESSAGE>" +
                        "</HEAD>" +
                        "</BODY>" +
                        "</WU_ROOT>";

                    Submit.Log("Cancel_Out", order_id + "--系统异常：" + webservicexmlstr);
                    return webservicexmlstr;
                }
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }


        [WebMethod(Description = "撤销退款")]
        public string CancelRefund(string auth_type, string order_id, string rec_organ, string rec_device,
            string rec_man,
            string pay_nd, string cancel_Id, int money, string rfkey, string cpnId, string area)
        {
            try
            {
                if (cpnId == "001717")
                {
                    cpnId = "000138";
                }

                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "收银请求---Cancel---order_id:" + order_id + "--cpnId:" + cpnId + ",--area:" + area);
                // The same switch as Cancel. When it is on, this method also calls
                // PayWebSubmit.Cancel with the same arguments; only the log label of the closed
                // path differs.
                if ((ConfigurationManager.AppSettings.Get("IsCancel") == "1") || (auth_type == "0100086018"))
                {
                    return new PayWebSubmit(auth_type, order_id, rec_organ, rec_device, rec_man, pay_nd, cancel_Id,
                        money,
                        rfkey, cpnId, area, false).Cancel();
                }
                else
                {
                    string webservicexmlstr =
                        "<WU_ROOT>" +
                        "<BODY>" +
                        "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                        "<TYPE>REMOTEACCESS</TYPE>" +
                        "<CODE>200</CODE>" +
                        "<TITLE>撤销功能关闭</TITLE>" +
                        "<MESSAGE>撤销功能关闭</MESSAGE>" +
                        "</HEAD>" +
                        "</BODY>" +
                        "</WU_ROOT>";

                    Submit.Log("CancelRefund_out", order_id + "--系统异常：" + webservicexmlstr);
                    return webservicexmlstr;
                }
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT>" +
                    "<BODY>" +
                    "<HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex.InnerException?.Message) + "</MESSAGE>" +
                    "</HEAD>" +
                    "</BODY>" +
                    "</WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "获取微信SDK调用凭证")]
        public string GetWxPayFaceAuthinfo(string rec_organ, string rec_oranName, string rec_device, string rawdata,
            string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string msg = string.Empty;
            Submit.Log("GetWxPayFaceAuthinfo_Params_InStr", "rec_organ:" + rec_organ + "--rec_oranName:" + rec_oranName +
                                                            "--rec_device:" + rec_device + "--rawdata:" + rawdata);
            try
            {
                // The successful result is returned directly, so the OutStr log line below is
                // written only on the failure path.
                return new PayWebSubmit().GetWxPayFaceAuthinfo(rec_organ, rec_oranName, rec_device, rawdata, cpnId, area);
            }
            catch (Exception ex)
            {
                // This envelope differs from the payment methods: HEAD sits directly under WU_ROOT
                // with an empty BODY after it, and MESSAGE includes the full exception text with
                // its stack trace, then the inner message.
                msg = "<WU_ROOT><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                      "<TYPE>REMOTEACCESS</TYPE>" +
                      "<CODE>200</CODE>" +
                      "<TITLE>系统异常</TITLE>" +
                      "<MESSAGE>" + SecurityElement.Escape(ex.Message + ex + "InnerException:" + ex.InnerException?.Message) + "</MESSAGE></HEAD><BODY/></WU_ROOT>";
            }

            Submit.Log("GetWxPayFaceAuthinfo_Params_OutStr", msg);
            return msg;
        }
        
        [WebMethod(Description = "获取支付宝刷脸调用凭证")]
        public string GetAliPayFaceAuthinfo(string cpnId, string area, string bizContent)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string msg = string.Empty;
            Submit.Log("GetAliPayFaceAuthinfo_Params_InStr","bizContent:" + bizContent);
            try
            {
                // The result is assigned rather than returned, so both the success and the failure
                // text pass through the OutStr log below.
                msg = new PayWebSubmit().GetAliPayFaceAuthinfo(cpnId, area, bizContent);
            }
            catch (Exception ex)
            {
                // Failures are formatted by XMLResult with the title 系统异常 instead of a hand-built
                // string. The message includes the full exception text.
                msg = XMLResult.ToResultString(XMLResult.Faild(ex.Message + ex + "InnerException:" + ex.InnerException?.Message, "系统异常"));
            }
            Submit.Log("GetAliPayFaceAuthinfo_Params_OutStr", msg);
            return msg;
        }
        
        [WebMethod(Description = "查询支付宝刷脸订单结果")]
        public string GetAliPayFacepayOrderQuery(string cpnId, string area, string ftoken, string biz_type, string zim_id)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string msg = string.Empty;
            Submit.Log("GetAliPayFacepayOrderQuery_Params_InStr", "ftoken:" + ftoken + ",biz_type:" + biz_type + ",zim_id:" + zim_id);
            try
            {
                // Same pattern as GetAliPayFaceAuthinfo: the result or the formatted failure is
                // stored in msg, logged once, then returned.
                msg = new PayWebSubmit().GetAliPayFacepayOrderQuery(cpnId,area,ftoken, biz_type, zim_id);
            }
            catch (Exception ex)
            {
                msg = XMLResult.ToResultString(XMLResult.Faild(ex.Message + ex + "InnerException:" + ex.InnerException?.Message, "系统异常"));
            }
            Submit.Log("GetAliPayFacepayOrderQuery_Params_OutStr", msg);
            return msg;
        }

        [WebMethod(Description = "获取扫呗微信SDK调用凭证1.0")]
        public string FaceInfo(string order_id, string subject, int money, int discountableMoney,
            string auth_type,
            string auth_code, string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId,string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            string msg = string.Empty;
            // Logs the input parameters before the call so the request is recorded even if
            // FaceInfo throws.
            Submit.Log("FaceInfo",
                "orderid:" + order_id + "--subject:" + subject + "--money:" + money.ToString() +
                "--discountableMoney:" + discountableMoney.ToString() + "--authtype:" + auth_type +
                "--auth_code:" + auth_code + "--organ:" + rec_organ + "--rec_device:" + rec_device +
                "--rec_man:" + rec_man + "--goods_info:" + goods_info + "---\n result:" + msg);
            try
            {
                return new PayWebSubmit().FaceInfo(order_id, subject, money, discountableMoney, auth_type, auth_code,
                    rec_organ, rec_device, rec_man, goods_info, cpnId, area);
            }
            catch (Exception ex)
            {
                // This envelope uses the HEAD-then-empty-BODY layout and includes only the outer
                // and inner messages, without a stack trace.
                string webservicexmlstr =
                    "<WU_ROOT><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" + "<MESSAGE>" + SecurityElement.Escape(ex.Message + "InnerException:" + ex.InnerException?.Message)
                    + "</MESSAGE></HEAD><BODY/></WU_ROOT>";
                Submit.Log("FaceInfo_Result_OutStr",
                    "orderid:" + order_id + "--subject:" + subject + "--money:" + money.ToString() +
                    "--discountableMoney:" + discountableMoney.ToString() + "--authtype:" + auth_type +
                    "--auth_code:" + auth_code + "--organ:" + rec_organ + "--rec_device:" + rec_device +
                    "--rec_man:" + rec_man + "--goods_info:" + goods_info + "---\n result:" + msg);
                return webservicexmlstr;
            }
        }

        /// <summary>
        /// These thin wrappers apply only the company remapping before delegating. They do not set
        /// the TLS protocols themselves and have no try, so exceptions reach the caller as SOAP
        /// faults.
        /// </summary>
        [WebMethod(Description = "威富通冲正")]
        public string FwtCongz(string orderID, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit().FwtCongz(orderID, cpnId, area);
        }

        [WebMethod(Description = "联通券冲正")]
        public string UnicomCongz(string orderid, string money, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit().UnicomCongz(orderid, money, cpnId, area);
        }

        [WebMethod(Description = "获取会员")]
        public string GetPhoneNo(string phoneNo, string date, string type, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit().GetPhoneNo(phoneNo, date, type, cpnId, area);
        }

        [WebMethod(Description = "建行轻易付商户激活")]
        public string CCBMispayActive(string cpnId, string area, string rec_organ)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit().CCBMispayActive(cpnId, area, rec_organ);
        }

        [WebMethod(Description = "获取常规支付通道配置")]
        public String GetPayChanneAct(string order_id, string subject, int money, int discountableMoney,
            string auth_type, string auth_code, string rec_organ, string rec_device, string rec_man,
            string goods_info, string cpnId,
            string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            // Builds the same PayWebSubmit as a synchronous payment with an empty certificate
            // argument, but only asks it for the channel configuration. The XML is returned as
            // InnerXml text.
            return new PayWebSubmit(auth_type, order_id, subject, money, discountableMoney, auth_code, rec_organ,
                rec_device, rec_man, goods_info, cpnId, area, "0", "").GetPayChanneAct().InnerXml;
        }

        [WebMethod(Description = "创建凭证")]
        public string CreateCredence(string XmlData, int IsTest)
        {
            TPlusInterface tpls = new TPlusInterface();
            // Only IsTest 1 selects the "Test" target. Any other value, including 0 and negative
            // numbers, selects "No".
            if (IsTest == 1)
            {
                return tpls.CreateCredence(XmlData, "Test");
            }
            else
            {
                return tpls.CreateCredence(XmlData, "No");
            }
        }


        [WebMethod(Description = "通过动态码获取会员")]
        public string GetMemberNo(string type, string dynamicCode, string date, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit().GetMemberNo(type, dynamicCode, date, cpnId, area);
        }

        private bool Check()
        {
            return true;
        }


        [WebMethod(Description = "通过不同设备号进行退款")]
        public string RefundByDeviceNo(
            string RefundNo, //原交易号(没有传空)
            string OrderNo, //原订单号
            string PayNd, //原系统参考号
            string AuthType, //原渠道
            int RefundFee, //退款手续费
            int PayMoney, //退款金额
            string RefundReason, //退款原因(没有就传空的)
            string DeviceNo, //原设备号
            string Organ, //原商户代码 
            string Operator, //操作员
            string rfkey, //默认传空
            string cpnId, //默认传空
            string area //默认传空
        )
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            // With IsOnline "1", every refund is checked against rfkey and handled locally.
            // Otherwise, auth types beginning with "00" are forwarded over HTTP and all others get
            // the same local check.
            if (IsOnline == "1")
            {
                // sign exists only to put the supplied values into the error message when the key
                // does not match. It is not the value that rfkey is compared with.
                string sign = DeviceNo + "_" + Organ + "_" + OrderNo + "_" + rfkey;
                // An empty rfkey is rejected before the expected key is computed. The exceptions
                // thrown in this method are not caught, so they reach the caller as SOAP faults.
                if (string.IsNullOrEmpty(rfkey))
                {
                    throw new Exception("退款失败,未传递退款key");
                }

                // The expected key is DeviceNo, Organ and OrderNo joined by underscores, encrypted
                // with the deskey app setting and Base64-encoded. For example, device "D1", store
                // "O1" and order "N1" encrypt the text "D1_O1_N1". Any change to one of the three
                // values makes the comparison fail.
                string encode = DESEncrypt.EncryptByBase64(DeviceNo + "_" + Organ + "_" + OrderNo,
                    ConfigurationManager.AppSettings.Get("deskey"));
                if (rfkey != encode)
                {
                    throw new Exception("签名错误,请联系收银机处理," + sign);
                }

                // Only auth type "00201" is refunded here, through Main created with the device
                // number. Every other auth type gets the XML that Submit.NoPay builds for it.
                if (AuthType == "00201")
                {
                    return new Main(DeviceNo).Refund(RefundNo, OrderNo, PayNd,
                            PayMoney, RefundFee,
                            Organ,
                            DeviceNo, Operator, RefundReason).InnerXml;
                }

                return new Submit().NoPay(AuthType).InnerXml;
            }
            else
            {
                SortedDictionary<string, string> Params;
                // Substring(0, 2) needs at least two characters. A null or one-character AuthType
                // throws here and the caller receives a fault.
                if (AuthType.Substring(0, 2) == "00")
                {
                    // Every argument goes into a SortedDictionary, so the parameters reach
                    // HttpHander.HttpGet ordered by key, together with the method name
                    // RefundByDeviceNo.
                    Params = new SortedDictionary<string, string>();
                    Params.Add("RefundNo", RefundNo);
                    Params.Add("OrderNo", OrderNo);
                    Params.Add("PayNd", PayNd);
                    Params.Add("AuthType", AuthType);
                    Params.Add("RefundFee", RefundFee.ToString());
                    Params.Add("PayMoney", PayMoney.ToString());
                    Params.Add("RefundReason", RefundReason);
                    Params.Add("DeviceNo", DeviceNo);
                    Params.Add("Organ", Organ);
                    Params.Add("Operator", Operator);
                    Params.Add("rfkey", rfkey);
                    Params.Add("cpnId", cpnId);
                    Params.Add("area", area);
                    return new HttpHander().HttpGet(Params, "RefundByDeviceNo");
                }
                else
                {
                    // Non-"00" auth types in this branch go through the same key check and
                    // dispatch as the IsOnline branch above.
                    string sign = DeviceNo + "_" + Organ + "_" + OrderNo + "_" + rfkey;
                    if (string.IsNullOrEmpty(rfkey))
                    {
                        throw new Exception("退款失败,未传递退款key");
                    }

                    string encode = DESEncrypt.EncryptByBase64(DeviceNo + "_" + Organ + "_" + OrderNo,
                        ConfigurationManager.AppSettings.Get("deskey"));
                    if (rfkey != encode)
                    {
                        throw new Exception("签名错误,请联系收银机处理," + sign);
                    }

                    if (AuthType == "00201")
                    {
                        return new Main(DeviceNo).Refund(RefundNo, OrderNo, PayNd,
                                PayMoney, RefundFee,
                                Organ,
                                DeviceNo, Operator, RefundReason).InnerXml;
                    }

                    return new Submit().NoPay(AuthType).InnerXml;
                }
            }
        }

        [WebMethod(Description = "储值卡余额查询")]
        public string BalanceQuery(string order_id, string rec_organ, string CardId, string OldPwd,
            string cpnId, string area, string auth_type = "84")
        {
            // The TLS protocols are set before the remapping here, unlike the other methods;
            // neither step depends on the other. cpnId and area go both to the PayWebSubmit
            // constructor and to BalanceQuery.
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            return new PayWebSubmit(cpnId, area).BalanceQuery(order_id, rec_organ, CardId, OldPwd, cpnId, area,
                auth_type);
        }


        [WebMethod(Description = "获取抖音券")]
        public string GetPrepare(string auth_code, string auth_type, string rec_organ, string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            int ordermoney = 0;
            string ordermoneyStr = ""; // 原始金额字符串
            string phone = "";
            string remrk = "";

            // 如果是抖音团购券渠道，则从请求参数中读取金额
            if (auth_type == "0100114025" || auth_type == "0100114018")
            {
                // Only for the two listed auth_type values are the amount, phone and remark read
                // from the request, with the query string taking priority over the form. For any
                // other auth_type, ordermoney stays 0 and phone and remrk stay empty.
                try
                {
                    // 读取ordermoney参数（金额）
                    if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["ordermoney"]))
                    {
                        ordermoneyStr = HttpContext.Current.Request.QueryString["ordermoney"];
                    }
                    else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["ordermoney"]))
                    {
                        ordermoneyStr = HttpContext.Current.Request.Form["ordermoney"];
                    }

                    // 读取phone参数（手机号）
                    if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["phone"]))
                    {
                        phone = HttpContext.Current.Request.QueryString["phone"];
                    }
                    else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["phone"]))
                    {
                        phone = HttpContext.Current.Request.Form["phone"];
                    }

                    // 读取remrk参数（备注）
                    if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["remrk"]))
                    {
                        remrk = HttpContext.Current.Request.QueryString["remrk"];
                    }
                    else if (!string.IsNullOrEmpty(HttpContext.Current.Request.Form["remrk"]))
                    {
                        remrk = HttpContext.Current.Request.Form["remrk"];
                    }

                    if (string.IsNullOrWhiteSpace(ordermoneyStr))
                    {
                        // This exception and the one for a non-positive amount are raised inside
                        // the try. The generic catch at the end logs them and rethrows them
                        // unchanged.
                        throw new Exception("订单金额不能为空");
                    }

                    // 使用decimal避免浮点精度问题
                    if (ordermoneyStr.Contains("."))
                    {
                        // 小数形式（如 "100.50"），视为元，乘以100后四舍五入到分
                        ordermoney = Convert.ToInt32(Convert.ToDecimal(ordermoneyStr) * 100);
                    }
                    else
                    {
                        // 整数形式（如 "100"），直接转换
                        ordermoney = Convert.ToInt32(Convert.ToDecimal(ordermoneyStr));
                    }

                    // 验证金额必须大于0
                    if (ordermoney <= 0)
                    {
                        // Amounts are in cents. A string with a dot is read as yuan and multiplied
                        // by 100, while a string without a dot is taken as cents already. So
                        // "100.50" gives 10050, "100.0" gives 10000 and "100" gives 100.
                        // Convert.ToInt32(decimal) rounds halves to even, so "1.005" gives 100.
                        // Zero or negative results are rejected.
                        throw new Exception("订单金额必须大于0: " + ordermoneyStr);
                    }
                }
                catch (FormatException)
                {
                    // Text that is not a number, such as "abc", lands here. The log keeps the raw
                    // input, and the caller receives a new exception without the original one
                    // attached.
                    Submit.Log("GetPrepare_Error", "金额格式错误: ordermoney=" + ordermoneyStr);
                    throw new Exception("订单金额格式错误: " + ordermoneyStr);
                }
                catch (OverflowException)
                {
                    // Values past the Int32 range land here. For example, "21474837.00" times 100
                    // is 2147483700, which is more than 2147483647.
                    Submit.Log("GetPrepare_Error", "金额超出范围: ordermoney=" + ordermoneyStr);
                    throw new Exception("订单金额超出范围: " + ordermoneyStr);
                }
                catch (Exception ex)
                {
                    // Any other exception, including the two explicit checks above, is logged and
                    // rethrown with its original stack trace kept.
                    Submit.Log("GetPrepare_Error", "金额转换失败: ordermoney=" + ordermoneyStr + ", 错误=" + ex.Message);
                    throw;
                }
            }

            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            // There is no try around this call, so a failure in GetPrepare reaches the caller as a
            // SOAP fault rather than the XML envelope.
            return new PayWebSubmit(cpnId, area).GetPrepare(auth_code, auth_type, rec_organ, cpnId, area, ordermoney,
                phone, remrk);
        }

        [WebMethod(Description = "握手测试")]
        public string HandShake()
        {
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            // Starts from a WU_ROOT containing an empty HEAD with the XML schema namespaces. The
            // BODY with RETURN_DATA is added after it; children added to root afterwards still
            // appear because root is the same element instance.
            XDocument result =
                XDocument.Parse(
                    "<WU_ROOT><HEAD xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"/></WU_ROOT>");
            XElement root = new XElement("RETURN_DATA");
            result.Root.Add(new XElement("BODY", root));
            root.Add(new XElement("return_code", "SUCCESS"));
            // The version number is a fixed literal that this method reports. It does not come
            // from the assembly, unlike the version reported by health.
            root.Add(new XElement("Pay_Version", "1_3_13"));
            root.Add(new XElement("MESSAGE", "握手成功"));
            XmlDocument doc = new XmlDocument();
            // Loading into XmlDocument and returning InnerXml produces a compact string without an
            // XML declaration, the same form as the other replies that return InnerXml.
            doc.LoadXml(result.ToString());
            return doc.InnerXml;
        }

        [WebMethod(Description = "一键更新账号信息")]
        public string UptAct(string cpnId, string area)
        {
            if (cpnId == "001717")
            {
                cpnId = "000138";
            }

            try
            {
                // Errors come back as plain message text, not the XML envelope, so callers tell
                // success from failure only by whether the reply equals "更新成功".
                new AcctHelper().CheckActNotMac(cpnId, area);
            }
            catch (Exception e)
            {
                return e.Message + e.InnerException?.Message;
            }

            return "更新成功";
        }


        [WebMethod(Description = "握手")]
        public bool PayHandShake()
        {
            return true;
        }

        [WebMethod(Description = "获取支付方式")]
        public string GetPayTyp(string Auth_code)
        {
            // Only the payment code is passed, so PayWebSubmit decides the payment type from it
            // without any company or region context.
            return new PayWebSubmit().GetPayTyp(Auth_code).InnerXml;
        }

        [WebMethod(Description = "health")]
        public string health()
        {
            try
            {
                // 获取程序集名称和版本
                AssemblyName assemblyName = new AssemblyName(Assembly.GetExecutingAssembly().FullName);
                // The version comes from the executing assembly's name, so it changes only when
                // the assembly version is changed.
                var versionInfo = assemblyName.Version;
                // 获取进程启动时间
                DateTime startTime = Process.GetCurrentProcess().StartTime;

                // 计算运行时长
                TimeSpan uptime = DateTime.Now - startTime;

                string status = "健康";
                string codeVersion = versionInfo.ToString();
                // codeUpdateTime actually reports the start time of the host process, not a build
                // or deployment time.
                string codeUpdateTime = startTime.ToString("yyyy-MM-dd HH:mm:ss");

                // Only days, hours and minutes are shown. For example, an uptime of 1 day 3 hours
                // 5 minutes 40 seconds reads "1天 3小时 5分钟".
                string uptimeDescription = $"{uptime.Days}天 {uptime.Hours}小时 {uptime.Minutes}分钟";
                
                return JsonConvert.SerializeObject(new
                {
                    status = status,
                    codeVersion= codeVersion,
                    codeUpdateTime= codeUpdateTime,
                    uptime = uptimeDescription,
                    time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    type = "PayMachine2.0"
                });
            }
            catch (Exception)
            {
                // Any failure while collecting the information, such as being refused access to
                // the process start time, returns an empty string instead of JSON.
                return "";
            }
        }

        [WebMethod(Description = "获取账单")]
        public string GetBCMHPayRec()
        {
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;
            // The channel code is read only from the query string. A missing or unknown code falls
            // through every check and returns an empty string.
            string Paychannel = HttpContext.Current.Request.QueryString["Paychannel"];
            if (Paychannel == "00050") //工行聚合
                return new NORVADEX.Pay.EvroLin.BCMHPay.Submit().GetBCMHPayRec();
            if (Paychannel == "00054") //信托银行
                return new NORVADEX.Pay.EvroLin.TrustPay.Submit().GetSettle();
            if (Paychannel == "00058") //莱州银行
                return new NORVADEX.Pay.EvroLin.LZBank.Submit().DownloadFile();
            return "";
        }

        [WebMethod(Description = "青禾会员余额消费")]
        public string XYPay(string order_id, int money, string auth_code, string cpnId, string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                // This group of member-balance and coupon methods does not remap company 001717.
                // It uses the PayWebSubmit constructor that takes only cpnId and area.
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYPay---order_id:{order_id}--money:{money},--auth_code:{auth_code}");
                return new PayWebSubmit(cpnId, area).XYPay(order_id, money, auth_code);
            }
            catch (Exception ex)
            {
                // The failure envelope for this group holds only the outer exception message. The
                // inner message appears only in the log line below.
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog", order_id + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾会员余额交易结果查询")]
        public string XYInquire(string orderId, string mobile, string logMonth, string balanceType, string cpnId,
            string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "青禾收银请求---XYInquire---order_id:" + orderId + "--mobile:" + mobile + ",--logMonth:" + logMonth +
                    ",--balanceType:" + balanceType);
                // The month and balance type are passed through as given; this method does not
                // check them.
                return new PayWebSubmit(cpnId, area).XYInquire(orderId, mobile, logMonth, balanceType);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    orderId + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾会员余额退款")]
        public string XYRefund(string orderId, int amount, string mobile, string sourceId, string cpnId,
            string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYRefund---order_id:{orderId}--mobile:{mobile},--amount:{amount},--sourceId:{sourceId}");
                // amount is passed as an int like the other money values in this class. No range
                // or sign check is done here.
                return new PayWebSubmit(cpnId, area).XYRefund(orderId, amount, mobile, sourceId);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    orderId + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾会员余额查询")]
        public string XYBalanceQuery(string mobile, string cpnId, string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYBalanceQuery---mobile:{mobile}");
                return new PayWebSubmit(cpnId, area).XYBalanceQuery(mobile);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    mobile + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾优惠券校验")]
        public string XYCouponCheck(string code, int channel, string cpnId, string area, string organ)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYCouponCheck---code:{code}--discount:{channel}--organ:{organ}");
                // channel is an int and is passed unchanged to XYCouponCheck together with the
                // store code.
                return new PayWebSubmit(cpnId, area).XYCouponCheck(code, channel, organ);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    code + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾优惠券核销")]
        public string XYCouponVerify(string code, string transaction_id, int use_discount, string operat,
            string cpnId, string area, string organ)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYCouponVerify---code:{code}--transaction_id:{transaction_id}--use_discount:{use_discount}--organ:{organ}--operat:{operat}");
                // The coupon is redeemed against transaction_id with the use_discount value and
                // the operator. Errors come back as the shared envelope described at XYPay.
                return new PayWebSubmit(cpnId, area).XYCouponVerify(code, transaction_id, use_discount, operat,
                    organ);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    code + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "青禾优惠券退回")]
        public string XYCouponRollback(string code, string operat, string cpnId, string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    $"青禾收银请求---XYCouponRollback---code:{code}--operat:{operat}");
                // Only the coupon code and the operator identify what is rolled back; the store is
                // not part of this call.
                return new PayWebSubmit(cpnId, area).XYCouponRollback(code, operat);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                Submit.Log("Systemerrorlog",
                    code + "--系统异常：" + ex.Message + ex.InnerException?.Message);
                return webservicexmlstr;
            }
        }

        [WebMethod(Description = "订单优惠券计算")]
        public string XYgoodsCouponCalc(string storeId, string mobile, string verifyCode, string goods,
            string cpnId, string area)
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                Submit.Log("Systemerrorlog",
                    "青禾收银请求---XYCouponRollback---storeId:" + storeId + "--mobile:" + mobile + "--verifyCode:" +
                    verifyCode + "--goods:" + goods + "--cpnId:" + cpnId + "--area:" + area);
                // goods is passed as the raw string the caller supplied. This method does not
                // parse or check it.
                return new PayWebSubmit(cpnId, area).XYgoodsCouponCal(storeId, mobile, verifyCode, goods);
            }
            catch (Exception ex)
            {
                string webservicexmlstr =
                    "<WU_ROOT><BODY><HEAD xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">" +
                    "<TYPE>REMOTEACCESS</TYPE>" +
                    "<CODE>200</CODE>" +
                    "<TITLE>系统异常</TITLE>" +
                    "<MESSAGE>" + SecurityElement.Escape(ex.Message) + "</MESSAGE></HEAD></BODY></WU_ROOT>";
                // Unlike the other methods in this group, this one returns the failure envelope
                // without writing a Systemerrorlog entry.
                return webservicexmlstr;
            }
        }

        /// <summary>通道检测用的一条交易请求参数</summary>
        private class ChannelProbe
        {
            /// <summary>
            /// OrderId and AuthType are the two properties ParseParamsInStr requires. A line
            /// missing either never becomes a probe.
            /// </summary>
            public string OrderId { get; set; }
            public string AuthType { get; set; }
            public string Subject { get; set; }
            /// <summary>
            /// Money and DiscountableMoney stay 0 when the key is absent or does not parse, and
            /// that 0 is what TestChannel pays with.
            /// </summary>
            public int Money { get; set; }
            public int DiscountableMoney { get; set; }
            public string RecOrgan { get; set; }
            public string RecDevice { get; set; }
            public string RecMan { get; set; }
            public string GoodsInfo { get; set; }
            public string CpnId { get; set; }
            /// <summary>
            /// Filled from the "Port" key of the log line, and compared by TestChannel with the
            /// requested area.
            /// </summary>
            public string Area { get; set; }
        }
    }
}
