/*
 * Defines the single date-time format used for clocking times and the queue, and converts between
 * that text and DateTime.
 */
using System;
using System.Globalization;

namespace MngnTimeCommon.Utils
{
    /// <summary>
    /// 日時の共通処理
    /// </summary>
    public static class DateUtil
    {
        /// <summary>打刻日時の書式(キュー・TimeStartBusy)</summary>
        public const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss";

        /// <summary>現在日時</summary>
        public static DateTime Now() => DateTime.Now;

        /// <summary>打刻日時の書式の文字列を日時にする</summary>
        public static DateTime ParseDateTime(string strDateTime)
        {
            // The text must match the format exactly; otherwise FormatException is thrown.
            return DateTime.ParseExact(strDateTime, DateTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>現在日時を指定の書式で返す</summary>
        public static string GetFormatedDate(string format)
        {
            // The invariant culture keeps '/' and ':' as literal characters, so the text does not
            // change with the machine's regional settings.
            return Now().ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
