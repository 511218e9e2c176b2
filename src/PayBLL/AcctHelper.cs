/*
 * Forces a reload of one enterprise-area account config by deleting its Redis key in database 13
 * before GetActCfg fetches and caches a fresh copy.
 */
using System;
using Utility.StackExchangeRedis;

namespace PayBLL
{
    public class AcctHelper
    {
        /// <summary>清除缓存的账号配置并重新加载;控制器没有该配置时抛出异常</summary>
        public string CheckActNotMac(string cpnId, string area)
        {
            new CsRedisHelper(13).KeyDelete(cpnId + "_" + area);
            string config = PayLogHelper.GetActCfg(cpnId, area, PayLogHelper.IsOnline);
            // When the fetch fails, the key stays deleted, so the next GetChannelAct asks the
            // controller again.
            if (string.IsNullOrEmpty(config))
            {
                throw new Exception("更新失败,中央控制器没有企业" + cpnId + "区域" + area + "的账号配置");
            }

            return config;
        }
    }
}
