/*
 * Drives a running web service end to end over HTTP form posts and checks fields in the XML or
 * JSON text each web method returns. Every test goes through Call, which URL-escapes each field
 * value, posts the form to the service's asmx method and unwraps the root element of a successful
 * answer. Get then picks out the first element of a given name from that text. The field builders
 * add fixed organ, device and operator values plus the shared company/area pair, and NewId gives
 * each order a fresh id so repeated runs don't collide. Within a test, call order matters: a pay
 * must come before its refund, cancel or inquiry. Some tests also read log files the service
 * writes under the folder holding run.sh.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Xunit;

// Calls the service that test.sh started (http://127.0.0.1:8080), as a till does: HTTP POST of form fields.
public class EvroLinTests
{
    /// <summary>
    /// Sent as the key field to the methods that check it (GetDecryptedConfig, TestChannel); any
    /// other value makes them answer with a key failure message.
    /// </summary>
    const string Key = "YOUR_VERIFY_KEY";
    /// <summary>
    /// Company and area pair appended to most calls; tests that need another company or an unknown
    /// area pass their own pair instead.
    /// </summary>
    const string Area = "cpnId=000138&area=0001";
    /// <summary>
    /// One client shared by all tests. Method paths are relative to this base, and Call can put a
    /// site segment such as "offline/" in front of them.
    /// </summary>
    static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    /// <summary>
    /// Folder holding the service's pay logs; WaitForLog adds a log name and the current day to
    /// find a file in it.
    /// </summary>
    static readonly string PayLogs = FindRoot() + "/src/logs/PayLogs/";

    /// <summary>
    /// Walks up from the test binary's folder until it reaches the one containing run.sh; if no
    /// ancestor has it, Parent becomes null and reading FullName throws.
    /// </summary>
    static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "run.sh"))) dir = dir.Parent!;
        return dir.FullName;
    }

    // The answer's text (the web method's return value), or the error body of a method that threw.
    static string Call(string method, string fields, string site = "")
    {
        // Escapes only what follows the first '=' of each field, so names stay literal while
        // values with brackets, braces or '<' survive; for example "goods_info=[]" becomes
        // "goods_info=%5B%5D". Because fields are split on '&', no value can contain '&'. An empty
        // fields string gives an empty form.
        string form = string.Join("&", fields.Split('&').Select(f => f[..(f.IndexOf('=') + 1)] + Uri.EscapeDataString(f[(f.IndexOf('=') + 1)..])));
        // The method name is appended to the path as is, so it may carry a query string
        // (GetBCMHPayRec relies on this).
        var response = Http.PostAsync(site + "EvroLin.asmx/" + method, new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
        string body = response.Content.ReadAsStringAsync().Result;
        // A success body is an XML document whose root text is the method's return value, which is
        // often XML or JSON itself, so only that inner text is returned. A failing status returns
        // the raw error body, which is why error checks use Contains on it.
        return response.IsSuccessStatusCode ? XDocument.Parse(body).Root!.Value : body;
    }

    /// <summary>
    /// Text of the first element with that name anywhere in the answer, or null if there is none;
    /// tests assert null to check that a field is absent.
    /// </summary>
    static string Get(string xml, string name) => XDocument.Parse(xml).Descendants(name).FirstOrDefault()?.Value;

    /// <summary>
    /// "T" plus the first 12 hex digits of a new GUID, e.g. "T3f9a0c1b2d4e"; because it is new on
    /// every call, orders, refunds and organs don't repeat across runs.
    /// </summary>
    static string NewId() => "T" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// money defaults to 3000, and tests compare it directly with amounts in answers, e.g. paying
    /// 500 reads back as "500".
    /// </summary>
    static string PayFields(string orderId, string authType, string code, int money = 3000, string area = Area) =>
        $"order_id={orderId}&subject=goods&money={money}&auth_type={authType}&auth_code={code}&rec_organ=O1&rec_device=D1&rec_man=M1&goods_info=[]&{area}";

    /// <summary>
    /// PayV2 also takes discountableMoney, set here to the whole amount.
    /// </summary>
    static string PayV2(string orderId, string authType, string code, int money = 3000, string area = Area) =>
        Call("PayV2", PayFields(orderId, authType, code, money, area) + $"&discountableMoney={money}");

    /// <summary>
    /// Each refund gets its own refund_id, so two refunds of one order are separate requests.
    /// </summary>
    static string RefundFields(string orderId, int money, string authType = "84") =>
        $"refund_id={NewId()}&order_id={orderId}&pay_nd=&money={money}&refund_fee=0&auth_type={authType}&rec_organ=O1&rec_device=D1&rec_man=M1&reason=r&rfkey=&{Area}";

    /// <summary>
    /// auth_type picks the channel; the cancel tests switch it to check which channels allow
    /// cancelling.
    /// </summary>
    static string CancelFields(string orderId, string authType) =>
        $"auth_type={authType}&order_id={orderId}&rec_organ=O1&rec_device=D1&rec_man=M1&pay_nd=&cancel_Id=C1&money=0&rfkey=&{Area}";

    /// <summary>
    /// Polls up to 50 times at 200 ms, about 10 seconds in all. It returns the whole log once the
    /// text appears, or "" when time runs out so that Contains asserts fail. The file name is
    /// rebuilt each round, so a run that crosses midnight reads the new day's file.
    /// </summary>
    static string WaitForLog(string name, string text)
    {
        for (int i = 0; i < 50; i++, Thread.Sleep(200))
        {
            string path = PayLogs + name + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            string log = File.Exists(path) ? File.ReadAllText(path) : "";
            if (log.Contains(text)) return log;
        }
        return "";
    }

    [Fact]
    public void HandShake_PayHandShake_Health()
    {
        string answer = Call("HandShake", "");
        Assert.Equal("SUCCESS", Get(answer, "return_code"));
        Assert.Equal("1_3_13", Get(answer, "Pay_Version"));
        Assert.Equal("true", Call("PayHandShake", ""));
        // health answers JSON rather than XML, so it is parsed with JsonNode.
        Assert.Equal("健康", JsonNode.Parse(Call("health", ""))!["status"]!.ToString());
    }

    [Fact]
    public void GetDecryptedConfig_ChecksKeyThenLoadsCachesAndRefreshes()
    {
        const string pair = "cpnId=000200&area=0002";
        // A wrong key is refused first; with the right key, an empty cpnId is refused as empty.
        Assert.Contains("key 验证失败", Call("GetDecryptedConfig", $"{pair}&key=wrong&forceRefresh=false"));
        Assert.Contains("不能为空", Call("GetDecryptedConfig", $"cpnId=&area=0002&key={Key}&forceRefresh=false"));
        // Uses a pair no other test uses, so this is the first load and reports "refreshed". The
        // identical next call reports "cache", and forceRefresh=true loads it again.
        var first = JsonNode.Parse(Call("GetDecryptedConfig", $"{pair}&key={Key}&forceRefresh=false"))!;
        Assert.Equal("refreshed", first["source"]!.ToString());
        Assert.Equal("2000100086018", first["ActCfg"]!["0100086018"]!["MchId"]!.ToString());
        // rawConfig is JSON text that must parse to exactly the same object as ActCfg.
        Assert.Equal(first["ActCfg"]!.ToJsonString(), JsonNode.Parse(first["rawConfig"]!.ToString())!.ToJsonString());
        Assert.Equal("cache", JsonNode.Parse(Call("GetDecryptedConfig", $"{pair}&key={Key}&forceRefresh=false"))!["source"]!.ToString());
        Assert.Equal("refreshed", JsonNode.Parse(Call("GetDecryptedConfig", $"{pair}&key={Key}&forceRefresh=true"))!["source"]!.ToString());
    }

    [Fact]
    public void UptAct_ReloadsKnownPairAndReportsUnknown()
    {
        Assert.Equal("更新成功", Call("UptAct", "cpnId=001717&area=0001"));
        Assert.Contains("没有企业009999区域0001的账号配置", Call("UptAct", "cpnId=009999&area=0001"));
    }

    [Fact]
    public void RegisterApply_RegistersOnce()
    {
        // Same call twice: the first registers, and the second must answer that the app is already
        // registered.
        Assert.Equal("执行成功", Call("RegisterApply", "authocde=&orderid="));
        Assert.Equal("应用已经注册", Call("RegisterApply", "authocde=&orderid="));
    }

    [Fact]
    public void GetPayChanneAct_ReadsTheMappedCompanysEntryOrNoPay()
    {
        string fields = "order_id=1&subject=s&money=1&discountableMoney=1&auth_code=&rec_organ=O&rec_device=D&rec_man=M&goods_info=&area=0001";
        // auth_type 84 under company 001717 resolves to merchant 1380084, while a channel that is
        // not open answers with a TITLE message instead of a MchId.
        Assert.Equal("1380084", Get(Call("GetPayChanneAct", fields + "&auth_type=84&cpnId=001717"), "MchId"));
        Assert.Equal("支付通道未开通", Get(Call("GetPayChanneAct", fields + "&auth_type=0999&cpnId=000138"), "TITLE"));
    }

    [Theory]
    [InlineData("134567890123456789", "微信")]
    [InlineData("280000000000000000", "支付宝")]
    [InlineData("6212345678901234567", "银联")]
    [InlineData("9912345678", null)]
    public void GetPayTyp_TellsTheWalletByItsDigits(string code, string wallet)
    {
        // For an unrecognised code, pay_type must be absent and TITLE carries the failure text;
        // for recognised codes, TITLE must be absent.
        string answer = Call("GetPayTyp", "Auth_code=" + code);
        Assert.Equal(wallet, Get(answer, "pay_type"));
        Assert.Equal(wallet == null ? "获取支付方式失败" : null, Get(answer, "TITLE"));
    }

    [Fact]
    public void PayV2_PaysAndTheGatewayRefusesReuseAndBadCodes()
    {
        string id = NewId();
        // Reusing the id must be refused with that id echoed back. A non-numeric code, a closed
        // channel and an unknown area (money 1) each fail through their own field.
        Assert.Equal("SUCCESS", Get(PayV2(id, "0100086018", "134567890123456789"), "return_code"));
        Assert.Equal("订单号已使用:" + id, Get(PayV2(id, "0100086018", "134567890123456789"), "return_msg"));
        Assert.StartsWith("付款码格式错误", Get(PayV2(NewId(), "0100086018", "12ab"), "return_msg"));
        Assert.Equal("支付通道未开通", Get(PayV2(NewId(), "0999", "134567890123456789"), "TITLE"));
        Assert.Contains("未找到企业000138区域0009", Get(PayV2(NewId(), "0100086018", "134567890123456789", 1, "cpnId=000138&area=0009"), "MESSAGE"));
    }

    [Fact]
    public void Pay_PaysFromACardForTheMappedCompany()
    {
        // Company 001717 with auth type 84 pays to merchant 1380084, the same mapping
        // GetPayChanneAct reads.
        string answer = Call("Pay", PayFields(NewId(), "84", "6200138000000001", 100, "cpnId=001717&area=0001"));
        Assert.Equal("SUCCESS", Get(answer, "return_code"));
        Assert.Equal("1380084", Get(answer, "mch_id"));
    }

    [Fact]
    public void Verification_RedeemsADouyinCouponOnce()
    {
        string fields = "&discountableMoney=0";
        // The second redemption uses a new order id with the same code, so the refusal must come
        // from the coupon already being used.
        Assert.Equal("SUCCESS", Get(Call("Verification", PayFields(NewId(), "0100114025", "DY0002") + fields), "return_code"));
        Assert.Equal("券已使用", Get(Call("Verification", PayFields(NewId(), "0100114025", "DY0002") + fields), "return_msg"));
    }

    [Fact]
    public void PayV3_PaysInTheBackgroundAndInquirepollingWaitsForIt()
    {
        string id = NewId();
        // PayV3 answers OK at once; Inquirepolling on that order waits for the background payment,
        // reports SUCCESS, and the success log later records the id.
        Assert.Equal("OK", Call("PayV3", PayFields(id, "0100086018", "134567890123456789")));
        string answer = Call("Inquirepolling", $"order_id={id}&pay_nd=&auth_type=0100086018&rec_organ=O1&rec_device=D1&{Area}");
        Assert.Equal("SUCCESS", Get(answer, "state"));
        Assert.Contains("支付成功", WaitForLog("PayV3_Success", id));
        // Polling an order that was never paid must take between 4 and 10 seconds before
        // answering.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Call("Inquirepolling", $"order_id={NewId()}&pay_nd=&auth_type=0100086018&rec_organ=O1&rec_device=D1&{Area}");
        Assert.InRange(watch.Elapsed.TotalSeconds, 4, 10);
    }

    [Fact]
    public void PayV3_LogsAndMailsWhenThePaymentThrows()
    {
        string mailLog = FindRoot() + "/logs/mail.log";
        // Counts mails so far by splitting the mail log on its separator. The loop below waits up
        // to about 10 seconds for one more piece, and that newest piece must carry the PayV3
        // subject.
        int mails = File.ReadAllText(mailLog).Split("MESSAGE FOLLOWS").Length;
        string id = NewId();
        // The unknown area makes the background payment throw, while the call itself still answers
        // OK.
        Assert.Equal("OK", Call("PayV3", PayFields(id, "0100086018", "134567890123456789", 100, "cpnId=000138&area=0009")));
        Assert.Contains("未找到企业000138区域0009", WaitForLog("PayV3_Error", id));
        for (int i = 0; i < 50 && File.ReadAllText(mailLog).Split("MESSAGE FOLLOWS").Length == mails; i++) Thread.Sleep(200);
        Assert.Contains("Subject: =?utf-8?Q?=E3=80=90=E7=B4=A7=E6=80=A5=E3=80=91PayV3", File.ReadAllText(mailLog).Split("MESSAGE FOLLOWS").Last());
    }

    [Fact]
    public void Inquire_AnswersThePaidOrderAndUnknownOrders()
    {
        string id = NewId();
        PayV2(id, "0100086018", "134567890123456789", 500);
        // The 500 paid reads back as state SUCCESS and money 500; an unknown order must answer
        // ORDERNOTEXIST within 2 seconds, unlike Inquirepolling.
        string answer = Call("Inquire", $"order_id={id}&pay_nd=&auth_type=0100086018&rec_organ=O1&{Area}");
        Assert.Equal(("SUCCESS", "500"), (Get(answer, "state"), Get(answer, "money")));
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Assert.Equal("ORDERNOTEXIST", Get(Call("Inquire", $"order_id={NewId()}&pay_nd=&auth_type=0100086018&rec_organ=O1&{Area}"), "err_code"));
        Assert.InRange(watch.Elapsed.TotalSeconds, 0, 2);
    }

    [Fact]
    public void Refund_RefundsPartThenTheRestAndNoMore()
    {
        string id = NewId();
        PayV2(id, "84", "6200138000000001", 3000);
        // Trace: 3000 paid, refunding 1000 leaves 2000, and the goods list must reach the stub log
        // as an escaped JSON string. Then 2001 exceeds the 2000 left and is refused, and
        // Refundpolling of 2000 leaves 0.
        Assert.Equal("2000", Get(Call("Refund", RefundFields(id, 1000) + "&goods_info=[\"G1\"]"), "left"));
        Assert.Contains("\"goods_info\":\"[\\\"G1\\\"]\"", File.ReadAllText(FindRoot() + "/logs/stubs.log"));
        Assert.Equal("退款金额超过可退金额:2000", Get(Call("Refund", RefundFields(id, 2001)), "return_msg"));
        Assert.Equal("0", Get(Call("Refundpolling", RefundFields(id, 2000)), "left"));
    }

    [Fact]
    public void Cancel_OnlyForTheOpenChannelAndOnce()
    {
        string id = NewId();
        PayV2(id, "0100086018", "134567890123456789");
        // Channel 84 is closed for Cancel, and Cancelpolling is closed even on the open channel.
        // Only Cancel on 0100086018 revokes, after which CancelRefund reports the order already
        // revoked.
        Assert.Equal("撤销功能关闭", Get(Call("Cancel", CancelFields(id, "84")), "TITLE"));
        Assert.Equal("撤销功能关闭", Get(Call("Cancelpolling", CancelFields(id, "0100086018")), "TITLE"));
        Assert.Equal("REVOKED", Get(Call("Cancel", CancelFields(id, "0100086018")), "state"));
        Assert.Equal("订单已撤销", Get(Call("CancelRefund", CancelFields(id, "0100086018")), "return_msg"));
        Assert.Equal("撤销功能关闭", Get(Call("CancelRefund", CancelFields(id, "84")), "TITLE"));
    }

    [Fact]
    public void TestChannel_ProbesEachChannelOfTodaysOrders()
    {
        // A wrong key is refused; after a payment today, the report must list each authType once
        // and probe the channel just paid.
        Assert.Contains("key 验证失败", Call("TestChannel", $"{Area}&key=x&date="));
        string id = NewId();
        PayV2(id, "0100086018", "134567890123456789");
        var report = JsonNode.Parse(Call("TestChannel", $"{Area}&key={Key}&date="))!;
        var results = report["results"]!.AsArray();
        // Distinct count equal to the total count means no channel appears twice in results.
        Assert.Equal(results.Count, results.Select(r => r!["authType"]!.ToString()).Distinct().Count());
        var probe = results.First(r => r!["authType"]!.ToString() == "0100086018")!;
        Assert.True((bool)probe["reachable"]!);
        Assert.Contains("<return_code>", probe["result"]!.ToString());
    }

    [Fact]
    public void FaceCalls_IssueCredentialsAndFindOnlyIssuedOnes()
    {
        // The token issued by the face authinfo call is found by the order query, while "BAD",
        // never issued, is reported as not existing.
        Assert.NotEmpty(Get(Call("GetWxPayFaceAuthinfo", $"rec_organ=O1&rec_oranName=Shop&rec_device=D1&rawdata=RAW&{Area}"), "authinfo"));
        Assert.NotEmpty(Get(Call("FaceInfo", PayFields(NewId(), "WxFace", "") + "&discountableMoney=0"), "authinfo"));
        // Doubled braces in the interpolated string give {"x":1}, which Call then escapes.
        string ftoken = Get(Call("GetAliPayFaceAuthinfo", $"{Area}&bizContent={{\"x\":1}}"), "authinfo");
        Assert.Equal("SUCCESS", Get(Call("GetAliPayFacepayOrderQuery", $"{Area}&ftoken={ftoken}&biz_type=1&zim_id=z"), "trade_state"));
        Assert.Equal("凭证不存在:BAD", Get(Call("GetAliPayFacepayOrderQuery", $"{Area}&ftoken=BAD&biz_type=1&zim_id=z"), "return_msg"));
    }

    [Fact]
    public void FwtAndUnicomCongz_ReverseAPaidOrderOnce()
    {
        string id = NewId();
        PayV2(id, "0100086018", "134567890123456789");
        // The first reversal of a paid order revokes it, and reversing it through the other method
        // reports it already revoked. A second, untouched order is still revoked by that method.
        Assert.Equal("REVOKED", Get(Call("FwtCongz", $"orderID={id}&{Area}"), "state"));
        Assert.Equal("订单已撤销", Get(Call("UnicomCongz", $"orderid={id}&money=3000&{Area}"), "return_msg"));
        string other = NewId();
        PayV2(other, "0100086018", "134567890123456789");
        Assert.Equal("REVOKED", Get(Call("UnicomCongz", $"orderid={other}&money=3000&{Area}"), "state"));
    }

    [Fact]
    public void GetPhoneNoAndGetMemberNo_FindMembers()
    {
        // Phone 13800000001 finds member code ...0001, code ...0002 finds phone ...0002, and an
        // unknown phone answers that the member doesn't exist.
        Assert.Equal("6200138000000001", Get(Call("GetPhoneNo", $"phoneNo=13800000001&date=&type=84&{Area}"), "code"));
        Assert.Equal("13800000002", Get(Call("GetMemberNo", $"type=84&dynamicCode=6200138000000002&date=&{Area}"), "mobile"));
        Assert.Equal("会员不存在", Get(Call("GetPhoneNo", $"phoneNo=13900000000&date=&type=84&{Area}"), "return_msg"));
    }

    [Fact]
    public void CCBMispayActive_ActivatesAnOrganOnce()
    {
        // A fresh organ id every run, so the first activation succeeds and the repeat is refused.
        string organ = NewId();
        Assert.Equal("激活成功", Get(Call("CCBMispayActive", $"{Area}&rec_organ={organ}"), "return_msg"));
        Assert.Equal("该机构已激活", Get(Call("CCBMispayActive", $"{Area}&rec_organ={organ}"), "return_msg"));
    }

    [Fact]
    public void BalanceQuery_AnswersTheBalanceAndRefusesAWrongPassword()
    {
        // OldPwd comes last so each check can append its own password.
        string fields = $"order_id=&rec_organ=O1&CardId=6200138000000001&{Area}&auth_type=84&OldPwd=";
        Assert.Equal("SUCCESS", Get(Call("BalanceQuery", fields + "123456"), "return_code"));
        Assert.Equal("密码错误", Get(Call("BalanceQuery", fields + "000000"), "return_msg"));
    }

    [Fact]
    public void GetPrepare_ReadsTheOrderMoneyAndChecksTheCoupon()
    {
        // ordermoney comes last. "29.99" is read as 2999, below the coupon's 3000 threshold as the
        // message shows, while "3000" meets it and returns the coupon value 1000. Zero and empty
        // are refused with error bodies.
        string fields = $"auth_code=DY0001&auth_type=0100114025&rec_organ=O1&{Area}&phone=13800000001&remrk=r&ordermoney=";
        Assert.Equal("订单金额2999未达到券的使用门槛3000", Get(Call("GetPrepare", fields + "29.99"), "return_msg"));
        Assert.Equal("1000", Get(Call("GetPrepare", fields + "3000"), "value"));
        Assert.Contains("订单金额必须大于0", Call("GetPrepare", fields + "0"));
        Assert.Contains("订单金额不能为空", Call("GetPrepare", fields));
    }

    [Fact]
    public void XYPay_PaysFromTheMembersBalanceAndRefundsBack()
    {
        string Balance() => Get(Call("XYBalanceQuery", $"mobile=13800000002&{Area}"), "balance");
        string id = NewId();
        // Trace: balance 500, paying 300 leaves 200, and a second 300 is refused for insufficient
        // balance. The inquiry shows 300 for the first order, and refunding 100 against it through
        // sourceId brings 200 back up to 300.
        Assert.Equal("500", Balance());
        Assert.Equal("SUCCESS", Get(Call("XYPay", $"order_id={id}&money=300&auth_code=6200138000000002&{Area}"), "return_code"));
        Assert.Equal("余额不足", Get(Call("XYPay", $"order_id={NewId()}&money=300&auth_code=6200138000000002&{Area}"), "return_msg"));
        Assert.Equal("200", Balance());
        Assert.Equal("300", Get(Call("XYInquire", $"orderId={id}&mobile=13800000002&logMonth=&balanceType=&{Area}"), "money"));
        Assert.Equal("SUCCESS", Get(Call("XYRefund", $"orderId={NewId()}&amount=100&mobile=13800000002&sourceId={id}&{Area}"), "return_code"));
        Assert.Equal("300", Balance());
    }

    [Fact]
    public void XYCoupons_CheckCalcVerifyAndRollBack()
    {
        Assert.Equal("unused", Get(Call("XYCouponCheck", $"code=XY0001&channel=1&{Area}&organ=O1"), "state"));
        // Two items at 1500 make 3000; a discount of 800 leaves 2200 to pay. Doubled braces give
        // the JSON object.
        string calc = Call("XYgoodsCouponCalc", $"storeId=S1&mobile=13800000001&verifyCode=XY0001&goods=[{{\"price\":1500,\"qty\":2}}]&{Area}");
        Assert.Equal(("800", "2200"), (Get(calc, "discount"), Get(calc, "pay")));
        string verify = $"code=XY0001&transaction_id=T1&use_discount=800&operat=op&{Area}&organ=O1";
        // The same verify request twice: the first marks the coupon used, the second is refused.
        // Rollback then returns the coupon to unused.
        Assert.Equal("used", Get(Call("XYCouponVerify", verify), "state"));
        Assert.Equal("券已核销", Get(Call("XYCouponVerify", verify), "return_msg"));
        Assert.Equal("unused", Get(Call("XYCouponRollback", $"code=XY0001&operat=op&{Area}"), "state"));
    }

    [Fact]
    public void HelloWorldAndRefundByDeviceNo_PayAndRefundThroughNX()
    {
        // Form for RefundByDeviceNo with a new RefundNo on every call; DeviceNo and Organ must
        // match the prefix RfKey encrypts.
        string Fields(string orderId, string authType, string rfkey) =>
            $"RefundNo={NewId()}&OrderNo={orderId}&PayNd=&AuthType={authType}&RefundFee=0&PayMoney=1&RefundReason=r&DeviceNo=DEV1&Organ=ORG1&Operator=op&rfkey={rfkey}&{Area}";
        // Builds rfkey by DES-CBC encrypting "DEV1_ORG1_" plus the order id, with the key bytes
        // reused as the IV, then Base64-encoding the result.
        string RfKey(string orderId)
        {
            using var des = DES.Create();
            des.Key = Encoding.UTF8.GetBytes("RfKey518");
            return Convert.ToBase64String(des.EncryptCbc(Encoding.UTF8.GetBytes("DEV1_ORG1_" + orderId), des.Key));
        }
        string id = NewId(), forwarded = NewId();
        // A missing rfkey and a wrong one are refused before the right key refunds; the right key
        // on a closed channel gives the closed-channel message.
        Assert.Equal("执行成功", Call("HelloWorld", $"authocde=134567890123456789&orderid={id}"));
        Assert.Contains("未传递退款key", Call("RefundByDeviceNo", Fields(id, "00201", "")));
        Assert.Contains("签名错误", Call("RefundByDeviceNo", Fields(id, "00201", "bad")));
        Assert.Equal("SUCCESS", Get(Call("RefundByDeviceNo", Fields(id, "00201", RfKey(id))), "return_code"));
        Assert.Equal("支付通道未开通", Get(Call("RefundByDeviceNo", Fields(id, "0100086018", RfKey(id))), "TITLE"));
        Call("HelloWorld", $"authocde=134567890123456789&orderid={forwarded}");
        // Through the "offline/" path the answer is wrapped once more, so the returned text is
        // parsed again before reading return_msg.
        string answer = Call("RefundByDeviceNo", Fields(forwarded, "00201", RfKey(forwarded)), "offline/");
        Assert.Equal("退款成功", Get(XDocument.Parse(answer).Root!.Value, "return_msg"));
    }

    [Fact]
    public void CreateCredence_SendsTheVoucherToTheChosenServer()
    {
        // Debit 10.5 and Credit 10.50 balance as numbers though their texts differ, and IsTest=1
        // selects the test server. A debit with no credit is refused as unbalanced.
        var voucher = JsonNode.Parse(Call("CreateCredence", "XmlData=<Voucher><Entry><Debit>10.5</Debit></Entry><Entry><Credit>10.50</Credit></Entry></Voucher>&IsTest=1"))!;
        Assert.Equal("tplustest", voucher["server"]!.ToString());
        Assert.StartsWith("记-", voucher["voucher_no"]!.ToString());
        Assert.StartsWith("借贷不平", JsonNode.Parse(Call("CreateCredence", "XmlData=<Voucher><Entry><Debit>10</Debit></Entry></Voucher>&IsTest=0"))!["return_msg"]!.ToString());
    }

    [Fact]
    public void GetBCMHPayRec_ListsTheDaysOrdersOfTheChannel()
    {
        string id = NewId(), today = DateTime.Now.ToString("yyyy-MM-dd");
        PayV2(id, "00050", "134567890123456789");
        // Channel and date travel in the query string with an empty form. An order paid today on
        // 00050 must be listed, 00058 reports its own channel, and with no date the answer text is
        // empty.
        var bill = JsonNode.Parse(Call($"GetBCMHPayRec?Paychannel=00050&date={today}", ""))!;
        Assert.Contains(bill["orders"]!.AsArray(), o => o!["order_id"]!.ToString() == id);
        Assert.Equal("00058", JsonNode.Parse(Call($"GetBCMHPayRec?Paychannel=00058&date={today}", ""))!["channel"]!.ToString());
        Assert.Equal("", Call("GetBCMHPayRec?Paychannel=00001", ""));
    }
}
