/*
 * Fetches channel 00058's bill as JSON text from the gateway named by appSettings LZBankUrl.
 */
using PayBLL;

namespace NORVADEX.Pay.EvroLin.LZBank
{
    /// <summary>莱州银行对账单</summary>
    public class Submit
    {
        public string DownloadFile()
        {
            return PayLogHelper.GetBill("LZBankUrl", "00058");
        }
    }
}
