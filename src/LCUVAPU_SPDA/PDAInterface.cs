/*
 * Builds and checks ASCII command strings whose last three characters are a decimal checksum,
 * which is the byte sum of the rest modulo 256. It also decodes reply fields into numbers. Create
 * produces messages that VerifyCheck accepts. The conversion helpers write decoded values into a
 * caller-supplied dictionary under fixed keys, and on error they log and return false. PDASTATUS
 * and LOADPDASTATE are plain holders for lamp values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// 量热灯状态
    /// </summary>
    public class PDASTATUS
    {
        public string lamp_status { get; set; }
        public int shutter_status { get; set; }
        public int lamp_run_time { get; set; }
    }

    /// <summary>
    /// 量热灯状态
    /// </summary>
    public class LOADPDASTATE
    {
        public int lamp_run_time { get; set; }
        public int lights_times { get; set; }
        public int lights_good_times { get; set; }
        public int max_deviation { get; set; }

        public string calibration_recult { get; set; }
    }

    public class PDAHelp
    {
        /// <summary>
        ///查询校验
        /// </summary>
        /// <param name="value"></param>
        public static bool VerifyCheck(string value)
        {
            // TrimEnd drops the line terminator so the last three characters are the checksum
            // digits. For example, "!1005    12202\n" sums the bytes of "!1005    12" to 458, and
            // 458 % 256 = 202 matches "202". A non-numeric tail makes Convert.ToInt32 throw.
            value = value.TrimEnd();
            byte[] bytes = Encoding.ASCII.GetBytes(value);
            return bytes.Take(bytes.Length - 3).Sum(b => b) % 256 == Convert.ToInt32(Encoding.ASCII.GetString(bytes.Skip(bytes.Length - 3).Take(3).ToArray()));
        }
        /// <summary>
        /// 查询校验
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool VerifyChecksum(byte[] data)
        {
            // Works on raw bytes that still carry one trailing terminator byte. The last byte is
            // ignored, the three bytes before it are the checksum digits, and everything earlier
            // is summed.
            return data.Take(data.Length - 4).Sum(b => b) % 256 == Convert.ToInt32(Encoding.ASCII.GetString(data.Skip(data.Length - 4).Take(3).ToArray()));
        }
        /// <summary>
        /// 解析命令
        /// </summary>
        /// <param name="value"></param>
        public static void Parse(string value)
        {
        }

        /// <summary>
        /// 创建命令
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="ai"></param>
        /// <param name="pfc"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string Create(int deviceId, int ai, int pfc, string value)
        {

            if (value == null)
            {
                value = "";
            }
            // PadLeft only widens. Values under six characters are right-aligned with spaces, and
            // longer ones pass through unchanged and lengthen the message.
            value = value.PadLeft(6, ' ');

            // deviceId and ai are written without padding, while pfc always takes at least two
            // digits. For example, Create(1, 0, 5, "12") builds "!1005    12".
            string request = $"!{deviceId}{ai}{pfc.ToString().PadLeft(2, '0')}{value}";
            int checksum = CalculateCrc(Encoding.ASCII.GetBytes(request));

            // For that example the checksum is 458 % 256 = 202, which gives "!1005    12202\n"
            // once the terminator is added.
            request += checksum.ToString().PadLeft(3, '0');

            return request + "\n";
        }

        /// <summary>
        /// 计算CRC
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        static int CalculateCrc(byte[] data)
        {
            // Plain byte sum modulo 256, so the result is 0–255 and fits the three padded digits.
            return data.Sum(b => b) % 256;
        }

        /// <summary>
        /// 二进制补码转uV
        /// </summary>
        /// <param name="hexValue"></param>
        /// <returns></returns>
        public static double ConvertComplementToMicroAU(string hexValue)
        {
            int value = Convert.ToInt32(hexValue, 16);
            // Bit 23 set marks a negative 24-bit two's-complement value. For example, "FFFFFF"
            // becomes -1 and "000001" stays 1.
            if ((value & 0x800000) != 0)
            {
                value = -((~(value - 1)) & 0xFFFFFF);
            }
            // Dividing by 10^6 and multiplying by 1000 amounts to value / 1000, so -1 gives
            // -0.001.
            return (value / Math.Pow(10, 6)) * 1000;
        }


        /// <summary>
        /// 12位UV状态信息转为对应类型
        /// </summary>
        /// <param name="state"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ConvertToUVStatus(Dictionary<string, double> state, string value)
        {
            try
            {

                // The first two characters are read as a binary number (0–3) and the next four as
                // decimal. A shorter string or invalid digits throw, which makes the method return
                // false.
                state["UV灯状态"] = Convert.ToInt32(value.Substring(0, 2), 2);
                state["UV当前波长"] = Convert.ToInt32(value.Substring(2, 4));
                //UV变量赋值
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }
        /// <summary>
        /// 12位UV状态信息转为光栅波长
        /// </summary>
        /// <param name="state"></param>
        /// <param name="ai"></param>
        /// <param name="value"></param>
        /// <param name="arr"></param>
        /// <returns></returns>
        public static bool ConvertToWaveLength(Dictionary<string, double> state, string ai, string value, out List<string> arr)
        {
            arr = new List<string>();
            try
            {
                // For ai "0", characters 0–2 fill UV波长2 and characters 3–5 fill UV波长1. For ai "1",
                // only characters 3–5 fill UV波长3. Zero fields are skipped and arr lists the keys
                // actually written, so "254000" with ai "0" sets only UV波长2 to 254. Any other ai
                // writes nothing and still returns true.
                if (ai == "0")
                {
                    int blength = Convert.ToInt32(value.Substring(0, 3));
                    if (blength > 0)
                    {
                        state["UV波长2"] = blength;
                        arr.Add("UV波长2");
                    }
                    int rlength = Convert.ToInt32(value.Substring(3, 3));
                    if (rlength > 0)
                    {
                        state["UV波长1"] = rlength;
                        arr.Add("UV波长1");
                    }
                }
                else if (ai == "1")
                {
                    int blength = Convert.ToInt32(value.Substring(3, 3));
                    if (blength > 0)
                    {
                        state["UV波长3"] = blength;
                        arr.Add("UV波长3");
                    }
                }

                //UV变量赋值
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }


        /// <summary>
        /// 二进制补码转uV
        /// </summary>
        /// <param name="hexValue"></param>
        /// <returns></returns>
        public static void ConvertComplementToMicroState(string hexValue)
        {
            int value = Convert.ToInt32(hexValue, 16);
            if ((value & 0x800000) != 0)
            {
                value = -((~(value - 1)) & 0xFFFFFF);
            }
        }
    }
}
