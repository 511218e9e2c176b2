/*
 * Turns a till request into a call on a payment-channel gateway and returns the reply as WU_ROOT
 * XML text. Each constructor stores the enterprise and area plus a prebuilt JSON request, which
 * Pay, Inquire, Refund and Cancel later send under their operation name. The other public methods
 * build their own request and take cpnId and area either as arguments or from the stored fields.
 * Every call goes through Send, which finds the channel by name in the account config (Redis
 * first, then the central controller) and adds its mch_id. Send then posts to the channel Url plus
 * the operation and, for polling instances, retries while the order is unknown.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Common;
using Newtonsoft.Json.Linq;
using NORVADEX.Pay.EvroLin.NoPay;
using PayBLL._Base;
using PayModel.Base;
using Utility.StackExchangeRedis;

namespace PayBLL
{
    /// <summary>
    /// 按企业+区域的账号配置,把收银请求以JSON提交到对应支付通道的网关({通道Url}{操作}),应答转为 WU_ROOT 报文
    /// </summary>
    public class PayWebSubmit
    {
        /// <summary>
        /// Read by Pay, Inquire, Refund, Cancel, GetPayChanneAct and every XY method; the
        /// parameterless constructor leaves both null.
        /// </summary>
        private readonly string _cpnId;
        private readonly string _area;
        /// <summary>
        /// The channel name looked up in the account config for the stored request, also sent as
        /// auth_type.
        /// </summary>
        private readonly string _authType;
        /// <summary>
        /// Built once per instance and changed by Send, which writes mch_id into it, so repeated
        /// calls reuse and overwrite the same object.
        /// </summary>
        private readonly JObject _request;
        /// <summary>
        /// Set only by the query, refund and cancel constructors. Send reads it on every call of
        /// the instance, including the helper methods that pass their own request.
        /// </summary>
        private readonly bool _polling;

        /// <summary>
        /// Leaves every field null or false. It suits GetPayTyp and the methods that take cpnId and
        /// area as arguments.
        /// </summary>
        public PayWebSubmit()
        {
        }

        /// <summary>
        /// Sets only enterprise and area, which is all the XY methods need because their channel
        /// name is fixed.
        /// </summary>
        public PayWebSubmit(string cpnId, string area)
        {
            _cpnId = cpnId;
            _area = area;
        }

        /// <summary>支付</summary>
        public PayWebSubmit(string auth_type, string order_id, string subject, int money, int discountableMoney,
            string auth_code, string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId,
            string area, string isAsync, string vercertificate_count) : this(cpnId, area)
        {
            // _polling stays false here, so a pay is posted once and an ORDERNOTEXIST reply is
            // returned as is.
            _authType = auth_type;
            _request = new JObject
            {
                ["auth_type"] = auth_type, ["order_id"] = order_id, ["subject"] = subject, ["money"] = money,
                ["discountableMoney"] = discountableMoney, ["auth_code"] = auth_code, ["rec_organ"] = rec_organ,
                ["rec_device"] = rec_device, ["rec_man"] = rec_man, ["goods_info"] = goods_info,
                ["isAsync"] = isAsync, ["vercertificate_count"] = vercertificate_count
            };
        }

        /// <summary>查询</summary>
        public PayWebSubmit(string order_id, string pay_nd, string auth_type, string rec_organ, string rec_device,
            string cpnId, string area, string extparms, bool polling) : this(cpnId, area)
        {
            // With polling set, an ORDERNOTEXIST reply is retried, as traced in Send.
            _authType = auth_type;
            _polling = polling;
            _request = new JObject
            {
                ["auth_type"] = auth_type, ["order_id"] = order_id, ["pay_nd"] = pay_nd, ["rec_organ"] = rec_organ,
                ["rec_device"] = rec_device, ["extparms"] = extparms
            };
        }

        /// <summary>退款</summary>
        public PayWebSubmit(string refund_id, string order_id, string pay_nd, int money, int refund_fee,
            string auth_type, string rec_organ, string rec_device, string rec_man, string reason, string rfkey,
            string cpnId, string area, string goods_info, bool polling) : this(cpnId, area)
        {
            // rfkey and goods_info are passed through untouched; both amounts go out as integers.
            _authType = auth_type;
            _polling = polling;
            _request = new JObject
            {
                ["auth_type"] = auth_type, ["refund_id"] = refund_id, ["order_id"] = order_id, ["pay_nd"] = pay_nd,
                ["money"] = money, ["refund_fee"] = refund_fee, ["rec_organ"] = rec_organ,
                ["rec_device"] = rec_device, ["rec_man"] = rec_man, ["reason"] = reason, ["rfkey"] = rfkey,
                ["goods_info"] = goods_info
            };
        }

        /// <summary>撤销</summary>
        public PayWebSubmit(string auth_type, string order_id, string rec_organ, string rec_device, string rec_man,
            string pay_nd, string cancel_Id, int money, string rfkey, string cpnId, string area, bool polling)
            : this(cpnId, area)
        {
            _authType = auth_type;
            _polling = polling;
            // Unlike refund, the cancel request carries no refund_fee or reason, only the original
            // money.
            _request = new JObject
            {
                ["auth_type"] = auth_type, ["order_id"] = order_id, ["rec_organ"] = rec_organ,
                ["rec_device"] = rec_device, ["rec_man"] = rec_man, ["pay_nd"] = pay_nd, ["cancel_Id"] = cancel_Id,
                ["money"] = money, ["rfkey"] = rfkey
            };
        }

        public string Pay()
        {
            // Writes every pay parameter, the payment code included, to PayV2_Params_InStr before
            // sending; a null argument is stored as a JSON null and prints as empty text.
            Submit.Log("PayV2_Params_InStr", "Auth_type：" + _authType + "--orderid:" + _request["order_id"] +
                                             "--subject:" + _request["subject"] + "--money:" + _request["money"] +
                                             "--discountableMoney:" + _request["discountableMoney"] +
                                             "--authcode:" + _request["auth_code"] + "--organ:" +
                                             _request["rec_organ"] + "--device:" + _request["rec_device"] +
                                             "--man:" + _request["rec_man"] + "--goodsinfo:" +
                                             _request["goods_info"] + "---Port:" + _area + "--CpnId:" + _cpnId);
            // Returns the not-open XML text when _authType is missing from the account config, and
            // throws when the enterprise-area has no config at all.
            return Send(_cpnId, _area, _authType, "pay", _request);
        }

        public string Inquire()
        {
            return Send(_cpnId, _area, _authType, "query", _request);
        }

        public string Refund()
        {
            return Send(_cpnId, _area, _authType, "refund", _request);
        }

        public string Cancel()
        {
            return Send(_cpnId, _area, _authType, "cancel", _request);
        }

        /// <summary>当前 auth_type 的通道配置</summary>
        public XmlDocument GetPayChanneAct()
        {
            // On success, RETURN_DATA holds Url and MchId elements named after the PayChannelAct
            // properties. Like Send, this throws when no config exists.
            PayChannelAct act = GetChannelAct(_cpnId, _area, _authType);
            return act == null ? new Submit().NoPay(_authType) : XMLResult.Success(JObject.FromObject(act));
        }

        /// <summary>按付款码的位数与前缀识别钱包</summary>
        public XmlDocument GetPayTyp(string code)
        {
            string payType = null;
            // A null code is treated as empty and fails all three patterns. An 18-digit code
            // starting 10 to 15, such as 134567890123456789, matches the first pattern.
            if (Regex.IsMatch(code ?? "", "^1[0-5][0-9]{16}$"))
            {
                payType = "微信";
            }
            else if (Regex.IsMatch(code ?? "", "^(2[5-9]|30)[0-9]{14,22}$"))
            {
                // The prefix is 25 to 29 or 30, and the code has 16 to 24 digits in all; for
                // example, 28 followed by 16 digits is 18 digits and matches. The three prefixes
                // never overlap, so the order of the checks does not change the result.
                payType = "支付宝";
            }
            else if (Regex.IsMatch(code ?? "", "^62[0-9]{17}$"))
            {
                // Exactly 19 digits beginning with 62.
                payType = "银联";
            }

            return payType == null
                ? XMLResult.Faild("无法识别的付款码:" + code, "获取支付方式失败")
                : XMLResult.Success(new JObject { ["auth_code"] = code, ["pay_type"] = payType });
        }

        public string FaceInfo(string order_id, string subject, int money, int discountableMoney, string auth_type,
            string auth_code, string rec_organ, string rec_device, string rec_man, string goods_info, string cpnId,
            string area)
        {
            // Unlike Pay, the request carries no auth_type field; auth_type only selects the
            // channel.
            return Send(cpnId, area, auth_type, "authinfo", new JObject
            {
                ["order_id"] = order_id, ["subject"] = subject, ["money"] = money,
                ["discountableMoney"] = discountableMoney, ["auth_code"] = auth_code, ["rec_organ"] = rec_organ,
                ["rec_device"] = rec_device, ["rec_man"] = rec_man, ["goods_info"] = goods_info
            });
        }

        public string GetWxPayFaceAuthinfo(string rec_organ, string rec_oranName, string rec_device, string rawdata,
            string cpnId, string area)
        {
            // The channel name is fixed as WxFace, so the account config needs that entry or the
            // not-open reply comes back.
            return Send(cpnId, area, "WxFace", "authinfo", new JObject
            {
                ["rec_organ"] = rec_organ, ["rec_oranName"] = rec_oranName, ["rec_device"] = rec_device,
                ["rawdata"] = rawdata
            });
        }

        public string GetAliPayFaceAuthinfo(string cpnId, string area, string bizContent)
        {
            // Fixed channel AliFace; bizContent is forwarded as a single string field.
            return Send(cpnId, area, "AliFace", "authinfo", new JObject { ["bizContent"] = bizContent });
        }

        public string GetAliPayFacepayOrderQuery(string cpnId, string area, string ftoken, string biz_type,
            string zim_id)
        {
            return Send(cpnId, area, "AliFace", "facequery",
                new JObject { ["ftoken"] = ftoken, ["biz_type"] = biz_type, ["zim_id"] = zim_id });
        }

        /// <summary>威富通冲正</summary>
        public string FwtCongz(string orderID, string cpnId, string area)
        {
            // Channel Fwt with the generic cancel operation, sending only order_id.
            return Send(cpnId, area, "Fwt", "cancel", new JObject { ["order_id"] = orderID });
        }

        /// <summary>联通券冲正</summary>
        public string UnicomCongz(string orderid, string money, string cpnId, string area)
        {
            // money goes out as a string here, unlike the integer amounts in the other requests.
            return Send(cpnId, area, "Unicom", "cancel", new JObject { ["order_id"] = orderid, ["money"] = money });
        }

        public string GetPhoneNo(string phoneNo, string date, string type, string cpnId, string area)
        {
            // type both selects the channel and is sent in the body; the phone number goes out as
            // mobile.
            return Send(cpnId, area, type, "member",
                new JObject { ["mobile"] = phoneNo, ["date"] = date, ["type"] = type });
        }

        public string GetMemberNo(string type, string dynamicCode, string date, string cpnId, string area)
        {
            // Same member operation as GetPhoneNo, but identifies the member by dynamicCode sent
            // as code.
            return Send(cpnId, area, type, "member",
                new JObject { ["code"] = dynamicCode, ["date"] = date, ["type"] = type });
        }

        public string CCBMispayActive(string cpnId, string area, string rec_organ)
        {
            // Fixed channel CCB, sending only the organisation.
            return Send(cpnId, area, "CCB", "activate", new JObject { ["rec_organ"] = rec_organ });
        }

        /// <summary>储值卡余额</summary>
        public string BalanceQuery(string order_id, string rec_organ, string CardId, string OldPwd, string cpnId,
            string area, string auth_type)
        {
            // CardId and OldPwd go out as code and password under the channel named by auth_type.
            return Send(cpnId, area, auth_type, "balance", new JObject
            {
                ["order_id"] = order_id, ["rec_organ"] = rec_organ, ["code"] = CardId, ["password"] = OldPwd
            });
        }

        /// <summary>抖音券校验,带订单金额(分)</summary>
        public string GetPrepare(string auth_code, string auth_type, string rec_organ, string cpnId, string area,
            int ordermoney, string phone, string remrk)
        {
            // The action is fixed to check, and ordermoney goes out as money.
            return Send(cpnId, area, auth_type, "coupon", new JObject
            {
                ["action"] = "check", ["code"] = auth_code, ["rec_organ"] = rec_organ, ["money"] = ordermoney,
                ["phone"] = phone, ["remrk"] = remrk
            });
        }

        public string XYPay(string order_id, int money, string auth_code)
        {
            // The XY methods use the stored _cpnId and _area, so the instance must come from a
            // constructor that set them.
            return Send(_cpnId, _area, "XY", "pay",
                new JObject { ["order_id"] = order_id, ["money"] = money, ["auth_code"] = auth_code });
        }

        public string XYInquire(string orderId, string mobile, string logMonth, string balanceType)
        {
            return Send(_cpnId, _area, "XY", "query", new JObject
            {
                ["order_id"] = orderId, ["mobile"] = mobile, ["logMonth"] = logMonth, ["balanceType"] = balanceType
            });
        }

        /// <summary>青禾退款:orderId 为退款单号,sourceId 为原订单号</summary>
        public string XYRefund(string orderId, int amount, string mobile, string sourceId)
        {
            // The names swap relative to the parameters: orderId goes out as refund_id and
            // sourceId as order_id.
            return Send(_cpnId, _area, "XY", "refund", new JObject
            {
                ["refund_id"] = orderId, ["order_id"] = sourceId, ["money"] = amount, ["mobile"] = mobile
            });
        }

        public string XYBalanceQuery(string mobile)
        {
            return Send(_cpnId, _area, "XY", "balance", new JObject { ["mobile"] = mobile });
        }

        public string XYCouponCheck(string code, int channel, string organ)
        {
            // check, verify, rollback and calc all use the coupon operation and differ only by
            // action.
            return Send(_cpnId, _area, "XY", "coupon",
                new JObject { ["action"] = "check", ["code"] = code, ["channel"] = channel, ["organ"] = organ });
        }

        public string XYCouponVerify(string code, string transaction_id, int use_discount, string operat,
            string organ)
        {
            return Send(_cpnId, _area, "XY", "coupon", new JObject
            {
                ["action"] = "verify", ["code"] = code, ["transaction_id"] = transaction_id,
                ["use_discount"] = use_discount, ["operat"] = operat, ["organ"] = organ
            });
        }

        public string XYCouponRollback(string code, string operat)
        {
            return Send(_cpnId, _area, "XY", "coupon",
                new JObject { ["action"] = "rollback", ["code"] = code, ["operat"] = operat });
        }

        /// <summary>商品优惠券计算,goods 为商品的JSON数组</summary>
        public string XYgoodsCouponCal(string storeId, string mobile, string verifyCode, string goods)
        {
            // goods is sent as a string field holding JSON, not parsed here.
            return Send(_cpnId, _area, "XY", "coupon", new JObject
            {
                ["action"] = "calc", ["storeId"] = storeId, ["mobile"] = mobile, ["code"] = verifyCode,
                ["goods"] = goods
            });
        }

        /// <summary>提交到名为 name 的通道;没有该通道时返回未开通。
        /// 轮询时(PayV3 后台支付尚未完成),网关还不知道该订单则每秒再问一次</summary>
        private string Send(string cpnId, string area, string name, string op, JObject request)
        {
            // Resolving first means an unknown channel never reaches the network.
            PayChannelAct act = GetChannelAct(cpnId, area, name);
            if (act == null)
            {
                return new Submit().NoPay(name).InnerXml;
            }

            // The config's MchId overwrites any mch_id already in the request.
            request["mch_id"] = act.MchId;
            JObject res = PayLogHelper.PostJson(act.Url + op, request);
            // If a polling instance gets ORDERNOTEXIST every time, it makes six posts with about
            // five seconds of sleep and returns the sixth reply. Any other err_code, or none,
            // stops the loop at once.
            for (int i = 0; _polling && i < 5 && (string)res["err_code"] == "ORDERNOTEXIST"; i++)
            {
                // Sleeps on the request thread, so a polling call can hold it about five seconds.
                Thread.Sleep(1000);
                res = PayLogHelper.PostJson(act.Url + op, request);
            }

            // Every gateway reply, failures included, is wrapped by Success, leaving the gateway's
            // return_code inside RETURN_DATA.
            return XMLResult.ToResultString(XMLResult.Success(res));
        }

        /// <summary>企业+区域账号配置中名为 name 的通道:先读Redis,没有则向中央控制器获取</summary>
        private static PayChannelAct GetChannelAct(string cpnId, string area, string name)
        {
            // Redis database 13 holds the DES-encrypted config under cpnId_area, written by
            // PayLogHelper.GetActCfg.
            string cipherConfig = new CsRedisHelper(13).StringGet(cpnId + "_" + area);
            // On a miss, GetActCfg both fetches and re-caches the config. It returns null when the
            // controller fails, which leads to the exception below.
            string config = string.IsNullOrEmpty(cipherConfig)
                ? PayLogHelper.GetActCfg(cpnId, area, PayLogHelper.IsOnline)
                : DESEncrypt.DecryptByDES(cipherConfig, Const.DESKEY);
            if (string.IsNullOrEmpty(config))
            {
                throw new Exception("未找到企业" + cpnId + "区域" + area + "的支付账号配置");
            }

            // The config is a JSON object keyed by channel name. A missing name gives null, which
            // callers turn into the not-open reply. A null name is looked up as an empty key.
            return JObject.Parse(config)[name ?? ""]?.ToObject<PayChannelAct>();
        }
    }
}
