/*
 * Holds the fixed DES key used for account configs cached in Redis.
 */
namespace Common
{
    public class Const
    {
        /// <summary>账号配置在Redis中的加密密钥(8位)</summary>
        public const string DESKEY = "EvLnPay8";
    }
}
