/*
 * Reports whether the machine has a usable network connection, together with a matching message.
 */
using System.Net.NetworkInformation;

namespace MngnTimeCommon.Utils
{
    /// <summary>
    /// ネットワークの共通処理
    /// </summary>
    public static class NetworkUtil
    {
        /// <summary>ネットワークに接続されていれば真</summary>
        /// <param name="message">接続状況のメッセージ</param>
        public static bool GetNetworkConnectivity(out string message)
        {
            // This checks only the local network interfaces, not whether the clocking server can
            // be reached.
            var blnIsAvailable = NetworkInterface.GetIsNetworkAvailable();
            message = blnIsAvailable ? "ネットワークに接続されています。" : "ネットワークに接続されていません。";
            return blnIsAvailable;
        }
    }
}
