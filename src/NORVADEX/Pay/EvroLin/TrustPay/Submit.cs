using PayBLL;

namespace NORVADEX.Pay.EvroLin.TrustPay
{
    /// <summary>信托银行对账单</summary>
    public class Submit
    {
        public string GetSettle()
        {
            return PayLogHelper.GetBill("TrustPayUrl", "00054");
        }
    }
}
