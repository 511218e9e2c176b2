/*
 * Registers this application with the central controller, sending the enterprise, the OnlineUrl
 * setting and the machine name. Any reply other than SUCCESS throws with the controller's message.
 * The registration time is stored in the application cache under register only after success.
 */
using System;
using System.Configuration;
using Common;
using Newtonsoft.Json.Linq;

namespace PayBLL
{
    public class TimeJobHe
    {
        /// <summary>向中央控制器注册本应用,成功后记入缓存 register</summary>
        public static void register(string cpnId)
        {
            JObject res = PayLogHelper.PostJson(ConfigurationManager.AppSettings.Get("ControllerUrl") + "register",
                new JObject
                {
                    ["cpnId"] = cpnId,
                    ["url"] = ConfigurationManager.AppSettings.Get("OnlineUrl"),
                    ["machine"] = Environment.MachineName
                });
            if ((string)res["return_code"] != "SUCCESS")
            {
                throw new Exception("注册失败:" + res["return_msg"]);
            }

            DataCache.SetCache("register", DateTime.Now);
        }
    }
}
