/*
 * Shared HTTP, config and alert helpers for the payment code. PostJson is the one transport: it
 * posts compact JSON, logs every raw reply to the PayHttp log and parses the reply as a JSON
 * object. GetActCfg fetches an account config from the central controller and caches it
 * DES-encrypted in Redis database 13 under cpnId_area, where PayWebSubmit.GetChannelAct reads it
 * back. GetBill reads its date from the current HTTP request.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Web;
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NORVADEX.Pay.EvroLin.NoPay;
using Utility.StackExchangeRedis;

namespace PayBLL
{
    public class PayLogHelper
    {
        /// <summary>appSettings IsOnline,未配置时为"0"</summary>
        public static string IsOnline
        {
            get
            {
                return string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("IsOnline"))
                    ? "0"
                    : ConfigurationManager.AppSettings.Get("IsOnline");
            }
        }

        /// <summary>向中央控制器获取企业+区域的账号配置,加密后存入Redis(13库);控制器没有配置时返回null</summary>
        public static string GetActCfg(string cpnId, string area, string isOnline)
        {
            // ControllerUrl is joined to actcfg with no separator, so it carries its own trailing
            // one.
            JObject res = PostJson(ConfigurationManager.AppSettings.Get("ControllerUrl") + "actcfg",
                new JObject { ["cpnId"] = cpnId, ["area"] = area, ["isOnline"] = isOnline });
            // A missing return_code counts as failure, as does any value other than SUCCESS; the
            // reason is logged and nothing is cached.
            if ((string)res["return_code"] != "SUCCESS")
            {
                Submit.Log("GetActCfg", cpnId + "_" + area + "--" + res["return_msg"]);
                return null;
            }

            // The same compact text is both encrypted into Redis and returned, so a later Redis
            // read decrypts to exactly this string.
            string config = res["config"].ToString(Formatting.None);
            new CsRedisHelper(13).StringSet(cpnId + "_" + area, DESEncrypt.EncryptByBase64(config, Const.DESKEY));
            return config;
        }

        /// <summary>告警邮件,发往 AlarmMail</summary>
        public static void SendEmail(string subject, string body)
        {
            string alarmMail = ConfigurationManager.AppSettings.Get("AlarmMail");
            // int.Parse throws if SmtpPort is missing or not a number. AlarmMail is both sender
            // and recipient.
            using (SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings.Get("SmtpHost"),
                       int.Parse(ConfigurationManager.AppSettings.Get("SmtpPort"))))
            using (MailMessage mail = new MailMessage(alarmMail, alarmMail, subject, body))
            {
                mail.SubjectEncoding = Encoding.UTF8;
                mail.BodyEncoding = Encoding.UTF8;
                client.Send(mail);
            }
        }

        /// <summary>以JSON POST请求,返回JSON应答</summary>
        public static JObject PostJson(string url, JObject request)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString throws WebException on an error HTTP status, so only successful
                // replies are logged and parsed. JObject.Parse throws when the body is not a JSON
                // object.
                string response = client.UploadString(url, request.ToString(Formatting.None));
                Submit.Log("PayHttp", url + "--返回:" + response);
                return JObject.Parse(response);
            }
        }

        /// <summary>向银行获取某通道某日(QueryString date,默认昨天)的对账单</summary>
        public static string GetBill(string urlKey, string channel)
        {
            // HttpContext.Current is null outside a request, so this only works while serving one.
            // A supplied date is passed on unchecked.
            string date = HttpContext.Current.Request.QueryString["date"];
            // With no date, the previous calendar day in server local time is sent, even for a
            // call just after midnight.
            return PostJson(ConfigurationManager.AppSettings.Get(urlKey) + "bill", new JObject
            {
                ["channel"] = channel,
                ["date"] = string.IsNullOrEmpty(date) ? DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") : date
            }).ToString(Formatting.None);
        }
    }
}
