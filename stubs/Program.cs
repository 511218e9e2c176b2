// Stand-in for the outside servers that PayWeb calls and that can't be had here: the channel gateways, the central
// controller, the NX gateway, the T+ servers and the banks. One HttpListener (default http://127.0.0.1:5100/);
// each request is a POST of JSON to /{server}/{op}, each answer JSON with return_code, return_msg and its data.
// State is kept in memory, seeded from the data file: account configs, cards and members, coupons.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();
var configs = data["configs"]!.AsObject();
var cards = data["cards"]!.AsArray();
var coupons = data["coupons"]!.AsArray();
var orders = new Dictionary<string, JsonObject>();
var issued = new HashSet<string>();
var activated = new HashSet<string>();
var registered = new List<string>();
int seq = 0;
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://127.0.0.1:5100/");
listener.Start();
Console.WriteLine("stubs listening on " + listener.Prefixes.First());
while (true)
{
    var ctx = listener.GetContext();
    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
    string[] path = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/');
    JsonObject reply;
    try
    {
        reply = Handle(path.Length > 1 ? path[0] : "gateway", path[^1], JsonNode.Parse(body)!.AsObject());
    }
    catch (Exception e)
    {
        reply = Fail("请求错误:" + e.Message);
    }
    string answer = reply.ToJsonString(json);
    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + ctx.Request.Url.AbsolutePath + " " + body + " => " + answer);
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

JsonObject Handle(string server, string op, JsonObject req)
{
    string S(string name) => req[name]?.ToString() ?? "";
    long N(string name) => long.TryParse(S(name), out long n) ? n : 0;
    JsonObject order = orders.GetValueOrDefault(S("order_id"));
    switch (op)
    {
        case "actcfg":
            var config = configs[S("cpnId") + "_" + S("area")];
            return config == null ? Fail("中央控制器没有该企业区域的账号配置") : Ok("获取成功", new JsonObject { ["config"] = config.DeepClone() });
        case "register":
            registered.Add(S("cpnId"));
            return Ok("注册成功", new JsonObject { ["cpnId"] = S("cpnId"), ["registered"] = registered.Count(c => c == S("cpnId")) });
        case "pay":
            return Pay(S("order_id"), S("auth_code"), N("money"), S("auth_type"), S("mch_id"));
        case "query":
            return order == null ? NotExist() : Ok("查询成功", (JsonObject)order.DeepClone());
        case "refund":
            if (order == null) return NotExist();
            long left = (long)order["money"]! - (long)order["refunded"]!;
            if ((string)order["state"]! == "REVOKED") return Fail("订单已撤销");
            if (N("money") <= 0 || N("money") > left) return Fail("退款金额超过可退金额:" + left);
            GiveBack(order, N("money"));
            order["state"] = "REFUND";
            return Ok("退款成功", new JsonObject { ["order_id"] = S("order_id"), ["refund_id"] = S("refund_id"), ["refund_fee"] = N("money"), ["left"] = left - N("money") });
        case "cancel":
            if (order == null) return NotExist();
            if ((string)order["state"]! == "REVOKED") return Fail("订单已撤销");
            GiveBack(order, (long)order["money"]! - (long)order["refunded"]!);
            order["state"] = "REVOKED";
            return Ok("撤销成功", (JsonObject)order.DeepClone());
        case "balance":
        case "member":
            var card = S("code") != "" ? Find(cards, "code", S("code")) : Find(cards, "mobile", S("mobile"));
            if (card == null) return Fail("会员不存在");
            if (req["password"] != null && S("password") != (string)card["password"]!) return Fail("密码错误");
            return Ok("查询成功", new JsonObject { ["code"] = (string)card["code"]!, ["mobile"] = (string)card["mobile"]!, ["balance"] = (long)card["balance"]! });
        case "coupon":
            return Coupon(S("action"), Find(coupons, "code", S("code")), req["money"] == null ? null : N("money"), S("goods"));
        case "authinfo":
            string authinfo = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(server + req.ToJsonString()))).Substring(0, 32);
            issued.Add(authinfo);
            return Ok("获取成功", new JsonObject { ["authinfo"] = authinfo, ["expires_in"] = 3600 });
        case "facequery":
            return issued.Contains(S("ftoken"))
                ? Ok("查询成功", new JsonObject { ["ftoken"] = S("ftoken"), ["zim_id"] = S("zim_id"), ["trade_state"] = "SUCCESS" })
                : Fail("凭证不存在:" + S("ftoken"));
        case "activate":
            return activated.Add(S("rec_organ")) ? Ok("激活成功", new JsonObject { ["rec_organ"] = S("rec_organ") }) : Fail("该机构已激活");
        case "bill":
            var list = new JsonArray(orders.Values.Where(o => (string)o["channel"]! == S("channel") && (string)o["day"]! == S("date")).Select(o => o.DeepClone()).ToArray());
            return Ok("对账单", new JsonObject { ["channel"] = S("channel"), ["date"] = S("date"), ["count"] = list.Count, ["orders"] = list });
        case "credence":
            var voucher = XDocument.Parse(S("xml"));
            decimal debit = voucher.Descendants("Debit").Sum(e => decimal.Parse(e.Value)), credit = voucher.Descendants("Credit").Sum(e => decimal.Parse(e.Value));
            return debit != credit
                ? Fail("借贷不平:借方" + debit + ",贷方" + credit)
                : Ok("凭证已生成", new JsonObject { ["server"] = server, ["voucher_no"] = "记-" + (++seq).ToString("D4") });
    }
    return Fail("未知操作:" + op);
}

// A card's code pays from its balance, a coupon's code redeems the coupon, a wallet barcode (16 to 24 digits) is taken.
JsonObject Pay(string id, string code, long money, string channel, string mchId)
{
    if (id == "" || orders.ContainsKey(id)) return Fail("订单号已使用:" + id);
    var card = Find(cards, "code", code);
    var coupon = Find(coupons, "code", code);
    if (card != null && (long)card["balance"]! < money) return Fail("余额不足");
    if (coupon != null && (string)coupon["state"]! != "unused") return Fail("券已使用");
    if (card == null && coupon == null && !Regex.IsMatch(code, "^[0-9]{16,24}$")) return Fail("付款码格式错误:" + code);
    if (card != null) card["balance"] = (long)card["balance"]! - money;
    if (coupon != null) coupon["state"] = "used";
    var order = new JsonObject
    {
        ["order_id"] = id, ["transaction_id"] = "T" + DateTime.Now.ToString("yyyyMMdd") + (++seq).ToString("D6"), ["channel"] = channel,
        ["mch_id"] = mchId, ["money"] = money, ["refunded"] = 0L, ["state"] = "SUCCESS", ["day"] = DateTime.Now.ToString("yyyy-MM-dd"), ["auth_code"] = code
    };
    orders[id] = order;
    return Ok("支付成功", (JsonObject)order.DeepClone());
}

// Money back onto the card the order was paid from; a cancelled coupon order frees the coupon.
void GiveBack(JsonObject order, long money)
{
    order["refunded"] = (long)order["refunded"]! + money;
    var card = Find(cards, "code", (string)order["auth_code"]!);
    if (card != null) card["balance"] = (long)card["balance"]! + money;
    var coupon = Find(coupons, "code", (string)order["auth_code"]!);
    if (coupon != null && (long)order["refunded"]! == (long)order["money"]!) coupon["state"] = "unused";
}

JsonObject Coupon(string action, JsonNode coupon, long? money, string goods)
{
    if (coupon == null) return Fail("券不存在");
    string state = (string)coupon["state"]!;
    long value = (long)coupon["value"]!, least = (long)coupon["least"]!;
    switch (action)
    {
        case "check":
            if (state != "unused") return Fail("券已使用");
            if (money < least) return Fail("订单金额" + money + "未达到券的使用门槛" + least);
            break;
        case "verify":
            if (state != "unused") return Fail("券已核销");
            coupon["state"] = "used";
            break;
        case "rollback":
            if (state != "used") return Fail("券未核销");
            coupon["state"] = "unused";
            break;
        case "calc":
            if (state != "unused") return Fail("券已使用");
            long total = JsonNode.Parse(goods)!.AsArray().Sum(g => (long)g!["price"]! * (long)g["qty"]!);
            long discount = total >= least ? Math.Min(value, total) : 0;
            return Ok("计算成功", new JsonObject { ["code"] = (string)coupon["code"]!, ["total"] = total, ["discount"] = discount, ["pay"] = total - discount });
        default:
            return Fail("未知券操作:" + action);
    }
    return Ok("成功", (JsonObject)coupon.DeepClone());
}

JsonNode Find(JsonArray list, string key, string value) => list.FirstOrDefault(n => (string)n![key]! == value);

JsonObject NotExist() => new JsonObject { ["return_code"] = "FAIL", ["return_msg"] = "订单不存在", ["err_code"] = "ORDERNOTEXIST" };

JsonObject Fail(string message) => new JsonObject { ["return_code"] = "FAIL", ["return_msg"] = message };

JsonObject Ok(string message, JsonObject fields)
{
    fields.Insert(0, "return_code", "SUCCESS");
    fields.Insert(1, "return_msg", message);
    return fields;
}
