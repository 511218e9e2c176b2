/*
 * Reads the ErpCpnId app setting on every access; it is null when the key is absent.
 */
using System.Configuration;

namespace Common
{
    public class CustomParameterHelper
    {
        /// <summary>本应用所属的ERP企业代码</summary>
        public static string ErpCpnId
        {
            get { return ConfigurationManager.AppSettings.Get("ErpCpnId"); }
        }
    }
}
