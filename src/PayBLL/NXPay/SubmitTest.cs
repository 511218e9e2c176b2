/*
 * Makes one real 00201 payment with device TEST and amount 1, then logs the returned XML under
 * NXPay_Test.
 */
using System.Xml;
using NORVADEX.Pay.EvroLin.NoPay;

namespace PayBLL.NXPay
{
    /// <summary>农信测试:以给定付款码与订单号支付1分钱</summary>
    public class SubmitTest
    {
        public void HandlePay(string authCode, string orderId)
        {
            XmlDocument result = new Main("TEST").Pay(orderId, 1, authCode);
            Submit.Log("NXPay_Test", "订单:" + orderId + ", 结果:" + result.InnerXml);
        }
    }
}
