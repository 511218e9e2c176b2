/*
 * Client for the 00201 gateway at appSettings NXPayUrl. Pay and Refund each build a JSON request,
 * and Send posts it to NXPayUrl plus the operation name. Unlike PayWebSubmit, no account config or
 * mch_id is involved. The constructor's device number is used only by Pay, because Refund takes
 * its own.
 */
using System.Configuration;
using System.Xml;
using Newtonsoft.Json.Linq;
using PayBLL._Base;

namespace PayBLL.NXPay
{
    /// <summary>农信(00201)网关,地址为 appSettings NXPayUrl</summary>
    public class Main
    {
        private readonly string _deviceNo;

        public Main(string deviceNo)
        {
            _deviceNo = deviceNo;
        }

        public XmlDocument Pay(string orderId, int money, string authCode)
        {
            return Send("pay", new JObject
            {
                ["auth_type"] = "00201", ["order_id"] = orderId, ["money"] = money, ["auth_code"] = authCode,
                ["rec_device"] = _deviceNo
            });
        }

        public XmlDocument Refund(string refundNo, string orderNo, string payNd, int payMoney, int refundFee,
            string organ, string deviceNo, string operatorNo, string refundReason)
        {
            return Send("refund", new JObject
            {
                ["auth_type"] = "00201", ["refund_id"] = refundNo, ["order_id"] = orderNo, ["pay_nd"] = payNd,
                ["money"] = payMoney, ["refund_fee"] = refundFee, ["rec_organ"] = organ, ["rec_device"] = deviceNo,
                ["rec_man"] = operatorNo, ["reason"] = refundReason
            });
        }

        private XmlDocument Send(string op, JObject request)
        {
            // Any JSON reply is wrapped with Success, whatever its return_code, so callers read
            // the gateway's verdict inside RETURN_DATA. No separator is added, so NXPayUrl needs
            // its own trailing one.
            return XMLResult.Success(PayLogHelper.PostJson(ConfigurationManager.AppSettings.Get("NXPayUrl") + op,
                request));
        }
    }
}
