/*
 * Fetches channel 00050's bill as JSON text from the gateway named by appSettings BCMHPayUrl.
 */
using PayBLL;

namespace NORVADEX.Pay.EvroLin.BCMHPay
{
    /// <summary>工行聚合对账单</summary>
    public class Submit
    {
        public string GetBCMHPayRec()
        {
            return PayLogHelper.GetBill("BCMHPayUrl", "00050");
        }
    }
}
