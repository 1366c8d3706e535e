/*
 * Signs a forum VIP account in against an HTTP form endpoint and keeps the result in kmauth.ini
 * beside the program. Login, RedeemToken and ApplyLicense each go through Call, which posts one
 * request and lets Accept take the reply. Accept keeps a reply only if its sign matches an HMAC
 * computed here with Secret and this machine's code. The static fields are the shared state, and
 * Save writes all of them. Load reads the file back, computes Machine and then checks the stored
 * sign again. Check re-asks the server at most once an hour and allows an offline grace period.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CsMapEditor
{
    /// <summary>
    /// 论坛 VIP 授权客户端：登录、兑换、一键票据与在线复查，登录结果缓存在 exe 旁的 kmauth.ini。
    /// </summary>
    public static class KmAuth
    {
        /// <summary>
        /// Server and Secret come only from the ini file. LastMsg holds the text of the last
        /// failure, or a grace notice, for display.
        /// </summary>
        public static string Server = "", Secret = "", UserName = "", Uid = "", Token = "", Machine = "", LastMsg = "";
        /// <summary>
        /// Exp, VipExp and BoxExp are Unix seconds; missing or malformed values become 0, which
        /// reads as long expired. LastCheck is when the server last confirmed the token.
        /// </summary>
        public static long Exp, VipExp, BoxExp, LastCheck;
        /// <summary>
        /// Number of days after LastCheck during which Check keeps an unreachable server from
        /// revoking the licence.
        /// </summary>
        public static int GraceDays = 3;
        public static bool Licensed;
        /// <summary>
        /// The server's HMAC over the cached login; Load accepts the cache only while it verifies.
        /// </summary>
        static string sign = "";

        public static string ExeDir() { return AppDomain.CurrentDomain.BaseDirectory; }

        public static long NowUnix() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        public static string When(long unix)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        static string IniPath() { return Path.Combine(ExeDir(), "kmauth.ini"); }

        // 读设置与登录缓存；每次都从头读，调用几次结果都一样
        public static void Load()
        {
            // With no file the dictionary stays empty: every field becomes "" or 0, the sign is
            // empty and Licensed ends false.
            var ini = new Dictionary<string, string>();
            if (File.Exists(IniPath())) ini = ParseLines(File.ReadAllText(IniPath(), Encoding.UTF8));
            Server = Get(ini, "server"); Secret = Get(ini, "secret");
            Take(ini);
            LastCheck = ToLong(Get(ini, "lastcheck"));
            // Machine must be set before the check below, because Sign folds it in; a cache copied
            // from another computer, or a changed set of network adapters, no longer verifies.
            Machine = MachineCode();
            // The cached login counts only when its sign fits this machine and it has not expired.
            Licensed = sign != "" && sign == Sign(Uid, UserName, Token, Exp, VipExp, BoxExp) && Exp > NowUnix();
        }

        /// <summary>
        /// Writes one key=value line per field with CRLF endings and no BOM; ParseLines trims the
        /// trailing '\r', so Load reads back exactly these values.
        /// </summary>
        public static void Save()
        {
            var sb = new StringBuilder();
            sb.Append("server=").Append(Server).Append("\r\n");
            sb.Append("secret=").Append(Secret).Append("\r\n");
            sb.Append("uid=").Append(Uid).Append("\r\n");
            sb.Append("user=").Append(UserName).Append("\r\n");
            sb.Append("token=").Append(Token).Append("\r\n");
            sb.Append("exp=").Append(Exp).Append("\r\n");
            sb.Append("vipexp=").Append(VipExp).Append("\r\n");
            sb.Append("boxexp=").Append(BoxExp).Append("\r\n");
            sb.Append("lastcheck=").Append(LastCheck).Append("\r\n");
            sb.Append("sign=").Append(sign).Append("\r\n");
            File.WriteAllText(IniPath(), sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Load and Save both read the same fields, so their field names must stay in step with
        /// Take and the reply keys.
        /// </summary>
        public static string Login(string user, string pass)
        {
            // Sends the password as a form value; the result is "" on success or the reason, as
            // Call describes.
            return Call("login", "user", user, "pass", pass);
        }

        public static string RedeemToken(string token)
        {
            return Call("redeem", "token", token);
        }

        public static string ApplyLicense(string ticket)
        {
            return Call("ticket", "ticket", ticket);
        }

        // 在线复查：一小时内查过就不再请求；连不上时在宽限天数内照常放行
        public static string Check()
        {
            long now = NowUnix();
            // The tests run in order: no token, then local expiry, then the hourly shortcut. Only
            // after all three is the network used.
            if (Token == "") { Licensed = false; return LastMsg = "尚未登录论坛 VIP 账号"; }
            if (Exp <= now) { Licensed = false; return LastMsg = Expired(); }
            // A licence that is already valid and was confirmed within 3600 seconds skips the
            // request. A token whose cached sign failed in Load (Licensed false) always goes
            // online.
            if (Licensed && now - LastCheck < 3600) return LastMsg = "";
            Dictionary<string, string> reply;
            try { reply = Request("check", "token", Token); }
            catch (Exception ex)
            {
                // Grace is 3 × 86400 = 259200 s by default. If LastCheck was two days ago (172800
                // s), the licence stays valid and "" is returned, while LastMsg still holds the
                // grace notice. The L suffix keeps the product in long arithmetic.
                Licensed = Licensed && now - LastCheck < GraceDays * 86400L;
                LastMsg = Licensed ? "授权服务器暂时连不上，离线宽限中（" + GraceDays + " 天）" : Unreachable(ex);
                return Licensed ? "" : LastMsg;
            }
            string err = Accept(reply);
            // Only an accepted reply moves LastCheck forward. A rejection clears Token, so the
            // next Check reports "not logged in" without contacting the server.
            if (err == "") LastCheck = now;
            else { Licensed = false; Token = ""; }
            // Saves on both outcomes, so a rejection is also written to disk.
            Save();
            if (err != "") return LastMsg = err;
            // The reply can be accepted with an Exp already past. Accept then leaves Licensed
            // false, and this reports the expiry using the Exp just taken.
            return LastMsg = Licensed ? "" : Expired();
        }

        static string Expired() { return "VIP 授权已于 " + When(Exp) + " 到期"; }

        // login / redeem / ticket 共用：成功返回 ""，否则返回原因并留在 LastMsg
        static string Call(string act, params string[] fields)
        {
            // Accept changes the static fields only when it returns "", and only then is the file
            // saved. A network failure or a rejected reply leaves both memory and the file as they
            // were.
            try { LastMsg = Accept(Request(act, fields)); }
            catch (Exception ex) { return LastMsg = Unreachable(ex); }
            if (LastMsg == "") Save();
            // "" means the reply was accepted, not that Licensed is true; callers should read
            // Licensed.
            return LastMsg;
        }

        static string Unreachable(Exception ex) { return "无法连接授权服务器：" + ex.Message; }

        /// <summary>
        /// Takes a reply only with ok=1 and a sign that verifies for this machine; returns "" then,
        /// else the server's msg or a reason. The caller saves.
        /// </summary>
        static string Accept(Dictionary<string, string> reply)
        {
            // A reply without ok=1 returns the server's own msg if it has one, otherwise a generic
            // refusal; nothing is changed.
            string msg = Get(reply, "msg");
            if (Get(reply, "ok") != "1") return msg != "" ? msg : "授权服务器拒绝了请求";
            // The local signature is rebuilt from the reply's own fields, the shared Secret and
            // this Machine. A reply signed for another machine code or another secret therefore
            // fails the comparison on the next line.
            string mine = Sign(Get(reply, "uid"), Get(reply, "user"), Get(reply, "token"),
                ToLong(Get(reply, "exp")), ToLong(Get(reply, "vipexp")), ToLong(Get(reply, "boxexp")));
            if (Get(reply, "sign") != mine) return "授权回复签名不符";
            // Take also stores the reply's sign, which Load checks again at every start.
            Take(reply);
            Licensed = Exp > NowUnix();
            return "";
        }

        static void Take(Dictionary<string, string> d)
        {
            // Used for both the ini dictionary and server replies; any missing key becomes "" or
            // 0.
            Uid = Get(d, "uid"); UserName = Get(d, "user"); Token = Get(d, "token");
            Exp = ToLong(Get(d, "exp")); VipExp = ToLong(Get(d, "vipexp")); BoxExp = ToLong(Get(d, "boxexp"));
            sign = Get(d, "sign");
        }

        // HMAC-SHA256(Secret, uid|user|token|exp|vipexp|boxexp|machine)，小写十六进制
        static string Sign(string uid, string user, string token, long exp, long vipExp, long boxExp)
        {
            // Field order and the '|' separators must match on both sides; any difference in one
            // field gives a different hash.
            string text = uid + "|" + user + "|" + token + "|" + exp + "|" + vipExp + "|" + boxExp + "|" + Machine;
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret)))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        // 机器码：机器名 + 各网卡物理地址的散列
        static string MachineCode()
        {
            // The machine name comes first, then '|' and the MAC of every adapter, in the order
            // the system lists them. Adding or removing an adapter changes the code.
            var sb = new StringBuilder(Environment.MachineName);
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                sb.Append('|').Append(ni.GetPhysicalAddress().ToString());
            using (var h = SHA256.Create())
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        /// <summary>
        /// POSTs the form fields (name, value pairs) with act, machine and ts, and parses the
        /// key=value reply. Throws when nothing answers.
        /// </summary>
        static Dictionary<string, string> Request(string act, params string[] fields)
        {
            var body = new StringBuilder("act=" + act);
            // Fields are read in name/value pairs; an odd trailing name is ignored. Only values
            // are escaped: ("user","a b") becomes "&user=a%20b".
            for (int i = 0; i + 1 < fields.Length; i += 2)
                body.Append('&').Append(fields[i]).Append('=').Append(Uri.EscapeDataString(fields[i + 1]));
            // Machine is hex and ts is a decimal number, so neither needs escaping.
            body.Append("&machine=").Append(Machine).Append("&ts=").Append(NowUnix());
            byte[] data = Encoding.UTF8.GetBytes(body.ToString());
            // A malformed Server address throws here and an HTTP error status throws from
            // GetResponse. Callers catch every exception and turn it into the "cannot connect"
            // reason.
            var req = (HttpWebRequest)WebRequest.Create(Server);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            // 8 seconds for the connection and 8 for each read or write, so a silent server blocks
            // the caller for seconds at most.
            req.Timeout = 8000; req.ReadWriteTimeout = 8000;
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return ParseLines(r.ReadToEnd());
        }

        static Dictionary<string, string> ParseLines(string text)
        {
            var d = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                // The split is on the first '=', so "token=a=b" gives token → "a=b". Lines without
                // '=' or starting with it are skipped, and a repeated key keeps its last value.
                if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return d;
        }

        static string Get(Dictionary<string, string> d, string key)
        {
            string v;
            return d.TryGetValue(key, out v) ? v : "";
        }

        static long ToLong(string s)
        {
            long v;
            // Invariant culture, integer digits only; anything else gives 0.
            return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        static string Hex(byte[] b)
        {
            // BitConverter gives "AB-CD"; removing dashes and lowering gives "abcd".
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
