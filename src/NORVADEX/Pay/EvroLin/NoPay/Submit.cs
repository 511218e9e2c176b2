/*
 * Builds the failure reply for a channel that is not open and writes the pay logs. Log keeps one
 * file per name per day under logs/PayLogs and appends a timestamp line before each message. One
 * static lock serialises writers within the process, so entries from concurrent requests do not
 * interleave.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using PayBLL._Base;

namespace NORVADEX.Pay.EvroLin.NoPay
{
    /// <summary>未开通的支付通道,以及支付日志</summary>
    public class Submit
    {
        private static readonly object LogLock = new object();

        public XmlDocument NoPay(string authType)
        {
            return XMLResult.Faild("该支付通道(" + authType + ")未开通", "支付通道未开通");
        }

        /// <summary>写入 logs/PayLogs/{name}{日期}.log:一行时间,下一行消息</summary>
        public static void Log(string name, string message)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory + "logs/PayLogs/";
            lock (LogLock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(dir + name + DateTime.Now.ToString("yyyy-MM-dd") + ".log",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine + message +
                    Environment.NewLine, Encoding.UTF8);
            }
        }
    }
}
