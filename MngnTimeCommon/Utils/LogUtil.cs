/*
 * Writes start and end markers for a method to the debug output, filling in the caller's name
 * automatically.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace MngnTimeCommon.Utils
{
    /// <summary>
    /// デバッグ用のトレース出力
    /// </summary>
    public static class LogUtil
    {
        /// <summary>呼出元メソッドの開始を出力する</summary>
        public static void DebugMethodStart([CallerMemberName] string methodName = "")
        {
            // Debug.WriteLine is compiled in only for DEBUG builds, so release builds write
            // nothing.
            Debug.WriteLine($"[START] {methodName}");
        }

        /// <summary>呼出元メソッドの終了を出力する</summary>
        public static void DebugMethodEnd([CallerMemberName] string methodName = "")
        {
            Debug.WriteLine($"[END] {methodName}");
        }
    }
}
