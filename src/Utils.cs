using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace WordCard
{
    /// <summary>
    /// Parsing, hashing, time and log helpers.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// 把字符串中的短横线分隔转成byte数组
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static byte[] Get16BytesByUnderline(string str)
        {
            List<byte> bytes = new List<byte>();
            if (!string.IsNullOrEmpty(str) && str.Length > 0)
            {
                str.Split('-').ToList().ForEach(p =>
                {
                    // Each part goes through ToSByte: a value above 7F parses as a negative
                    // number, and the cast gives back the same byte.
                    bytes.Add((byte)Convert.ToSByte(p, 16));
                });
            }
            return bytes.ToArray();
        }
            /// <summary>
            /// 把32位头转成byte数组
            /// </summary>
            /// <param name="str"></param>
            /// <returns></returns>
            public static byte[] Get16BytesBy32String(string str)
        {
            List<byte> bytes = new List<byte>();
            if (!string.IsNullOrEmpty(str) && str.Length > 0)
            {
                // An odd trailing hex digit is ignored, for example "ABC" gives one byte.
                byte[] buffer = new byte[str.Length / 2];
                for (int i = 0; i < buffer.Length; i++)
                {
                    bytes.Add((byte)Convert.ToSByte(str.Substring(i * 2, 2), 16));
                }
            }
            return bytes.ToArray();
        }



        /// <summary>
        /// 给一个字符串进行MD5加密
        /// </summary>
        /// <param name="str">待加密字符串</param>
        /// <returns>加密后的字符串</returns>
        public static string GetMd5(string str)
        {
            // The result is dash-separated lowercase hex, such as "d4-1d-...". This is not the
            // same form as ToMD5String.
            return BitConverter.ToString(MD5.Create().ComputeHash(Encoding.GetEncoding("GBK").GetBytes(str))).ToLower();
        }
        public static string ToMD5String(string str)
        {
            string md5str = "";

            byte[] data = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(str));

            for (int i = 0; i < data.Length; i++)
            {
                md5str += data[i].ToString("x2");
            }
            return md5str;
        }

        public static long ConvertDataTimeToLong(DateTime dt)
        {
            // Ticks are 100 ns. Dropping the last four digits turns them into milliseconds since
            // the UTC epoch, which dtStart gives in local time for a local dt.
            DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            TimeSpan toNow = dt.Subtract(dtStart);
            long timeStamp = toNow.Ticks;
            timeStamp = long.Parse(timeStamp.ToString().Substring(0, timeStamp.ToString().Length - 4));
            return timeStamp;
        }
        private static readonly object lockLog = new object();
        
        /// <summary>
        /// 日志文件
        /// </summary>
        /// <param name="strContent"></param>
        static public void SaveLog(string strContent)
        {
            // The append runs on a background thread and takes the same lock, so two appends never
            // open the file at once; the order of lines is not guaranteed and write errors are
            // swallowed.
            lock (lockLog)
            {
                string logDir = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath,
                    "Log", DateTime.Today.ToString("yyyy-MM").Replace("-", ""));
                if (!System.IO.Directory.Exists(logDir))
                {
                    System.IO.Directory.CreateDirectory(logDir);
                }

                string logFile = System.IO.Path.Combine(logDir, "Data_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                // From 14:00 on, the day's entries go to a second file with an "01" suffix.
                if (DateTime.Now.Hour > 13)
                {
                    logFile = System.IO.Path.Combine(logDir, "Data_" + DateTime.Now.ToString("yyyyMMdd") + "01.log");
                }

                new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                {
                    lock (lockLog)
                    try
                    {
                        using (System.IO.FileStream fs = new System.IO.FileStream(logFile, FileMode.Append))
                        {
                            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                            {
                                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff");
                                sw.WriteLine(string.Format("{0} {1}", time, strContent));
                                sw.Close();
                            }
                            if (fs != null)
                            {
                                fs.Close();
                            }
                        }
                    }
                    catch
                    {

                    }
                }))
                { IsBackground = true }.Start();
            }
        }
    }
}
