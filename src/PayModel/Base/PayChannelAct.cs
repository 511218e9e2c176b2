/*
 * One channel entry of an account config, deserialized by GetChannelAct.
 */
namespace PayModel.Base
{
    /// <summary>账号配置中的一个支付通道:网关地址与商户号</summary>
    public class PayChannelAct
    {
        public string Url { get; set; }

        public string MchId { get; set; }
    }
}
