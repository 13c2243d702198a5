/*
 * Sends clocking records to the clocking server over HTTP and keeps failed ones for resending
 * later. ClockingOnStart and ClockingOnEnd set ObjParam.Sts and stamp the current time through
 * ClockingOnNow, which adds the record to the queue through ObjParam.AddQueue when sending fails.
 * ClockingOnAsync takes one queued line, loads its fields back into ObjParam and resends it with
 * its original time. Every path goes through Send, which retries SendOnce. SendOnce reads Idm, Tid
 * and Sts directly from ObjParam, so they must be set before any send. Because those fields live
 * on the shared ObjParam, calls that overlap on one instance would overwrite each other's values.
 */
using MngnTimeCommon.Utils;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// 打刻サーバとの通信
    /// </summary>
    public class ClsSrvrConn
    {
        /// <summary>打刻状態：開始</summary>
        private const string StsStart = "start";
        /// <summary>打刻状態：終了</summary>
        private const string StsEnd = "end";

        /// <summary>
        /// パラメータ
        /// </summary>
        private ClsParam ObjParam { get; }

        /// ******************************************************************************
        /// <method>ClsSrvrConn</method>
        /// <summary>ClsSrvrConnクラスのコンストラクタ</summary>
        /// <param name="objParam">パラメータクラスのインスタンス</param>
        /// ******************************************************************************
        public ClsSrvrConn(ClsParam objParam)
        {
            ObjParam = objParam;
        }

        /// ******************************************************************************
        /// <method>ClockingOnStart</method>
        /// <summary>ObjParam.Idmの開始打刻を現在日時で送信する(失敗時は未処理キューに登録)</summary>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        public ExitCode ClockingOnStart()
        {
            // Sts must be set before ClockingOnNow, because SendOnce, Describe and the queue line
            // all read it from ObjParam.
            ObjParam.Sts = StsStart;
            return ClockingOnNow();
        }

        /// ******************************************************************************
        /// <method>ClockingOnEnd</method>
        /// <summary>ObjParam.Idmの終了打刻を現在日時で送信する(失敗時は未処理キューに登録)</summary>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        public ExitCode ClockingOnEnd()
        {
            ObjParam.Sts = StsEnd;
            return ClockingOnNow();
        }

        /// ******************************************************************************
        /// <method>ClockingOnAsync</method>
        /// <summary>未処理キューの打刻をその打刻日時で送信する(失敗時はキューに残したまま)</summary>
        /// <param name="queue">QueueOrder順のCSV</param>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        public ExitCode ClockingOnAsync(string queue)
        {
            // The queued line is split into fields indexed by QueueOrder, the same order in which
            // ClockingOnNow joins them.
            ObjParam.SplitQueueCsv(queue, out string[] strTexts);
            // These assignments overwrite the current ObjParam values, because SendOnce and
            // Describe read Idm, Tid and Sts from there rather than from parameters.
            ObjParam.Idm = strTexts[(int)QueueOrder.Idm];
            ObjParam.Tid = strTexts[(int)QueueOrder.Tid];
            ObjParam.Sts = strTexts[(int)QueueOrder.Sts];
            // The stored time is sent unchanged, so the server receives the time the record was
            // first made, not the time it is resent.
            string strTim = strTexts[(int)QueueOrder.Tim];

            // Cid comes from the queued line rather than from ObjParam.Cid, so a record keeps the
            // Cid it had when it was queued.
            var intResult = Send(strTexts[(int)QueueOrder.Cid], strTim, out string strMessage);
            if (intResult == ExitCode.OK)
            {
                ObjParam.ObjLog.Info($"未送信の打刻情報を再送しました。{Describe(strTim)}");
                // The history entry is keyed by the original time; a failed resend writes no
                // history, unlike ClockingOnNow.
                ObjParam.ObjLog.WriteHistory(strTim, intResult.ToString());
            }
            else
            {
                // キューには既に登録済みのため、二重に登録しない
                ObjParam.ObjLog.Error($"未送信の打刻情報を再送できませんでした。{Describe(strTim)} {intResult}：{strMessage}");
            }
            return intResult;
        }

        /// ******************************************************************************
        /// <method>ClockingOnNow</method>
        /// <summary>現在日時の打刻を送信し、失敗したら未処理キューに登録する</summary>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        private ExitCode ClockingOnNow()
        {
            // The time text uses DateUtil.DateTimeFormat, the same format that is later read back
            // from the queue.
            string strTim = DateUtil.GetFormatedDate(DateUtil.DateTimeFormat);
            // A null Cid becomes an empty string, so both the request field and the queue line get
            // a value.
            string strCid = ObjParam.Cid ?? "";

            // Send has already retried before it returns a failure, so a record is queued only
            // after every attempt has failed.
            var intResult = Send(strCid, strTim, out string strMessage);
            if (intResult == ExitCode.OK)
            {
                ObjParam.ObjLog.Info($"打刻しました。{Describe(strTim)}");
                ObjParam.ObjLog.WriteHistory(strTim, intResult.ToString());
            }
            else
            {
                // QueueOrder順(Cid,Idm,Tid,Sts,Tim)
                ObjParam.AddQueue(string.Join(",", strCid, ObjParam.Idm, ObjParam.Tid, ObjParam.Sts, strTim));

                // The history entry records the failure code with a queued marker, so history
                // shows both sent and queued attempts.
                ObjParam.ObjLog.Error($"打刻できなかったため未処理キューに登録しました。{Describe(strTim)} {intResult}：{strMessage}");
                ObjParam.ObjLog.WriteHistory(strTim, $"{intResult}(未処理キュー登録)");
            }
            return intResult;
        }

        /// ******************************************************************************
        /// <method>Send</method>
        /// <summary>打刻を送信する(失敗したらRetry回、Delayミリ秒おきに再試行)</summary>
        /// <param name="strCid">契約主コード</param>
        /// <param name="strTim">打刻日時</param>
        /// <param name="strMessage">最後の失敗の内容</param>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        private ExitCode Send(string strCid, string strTim, out string strMessage)
        {
            // Exception is only a starting value; the loop always runs at least once, so it is
            // always replaced by a real result.
            var intResult = ExitCode.Exception;
            strMessage = "";

            // Retry counts extra attempts. With Retry 3 there are up to four calls to SendOnce and
            // three waits. A negative Retry is treated as 0, which gives one attempt.
            for (int intTry = 0; intTry <= Math.Max(ObjParam.Retry, 0); intTry++)
            {
                if (intTry > 0)
                {
                    ObjParam.ObjLog.Debug($"打刻を再試行します。({intTry}/{ObjParam.Retry}) 前回：{intResult}：{strMessage}");
                    // The wait happens only between attempts, never before the first one, and a
                    // Delay of 0 or less retries at once.
                    if (ObjParam.Delay > 0) Thread.Sleep(ObjParam.Delay);
                }

                intResult = SendOnce(strCid, strTim, out strMessage);
                // The loop stops on success; otherwise the caller sees the result and message of
                // the last attempt.
                if (intResult == ExitCode.OK) break;
            }
            return intResult;
        }

        /// ******************************************************************************
        /// <method>SendOnce</method>
        /// <summary>打刻を1回送信する(2xxの応答で正常)</summary>
        /// <param name="strCid">契約主コード</param>
        /// <param name="strTim">打刻日時</param>
        /// <param name="strMessage">失敗の内容</param>
        /// <returns>処理結果コード</returns>
        /// ******************************************************************************
        private ExitCode SendOnce(string strCid, string strTim, out string strMessage)
        {
            strMessage = "";
            try
            {
                // Every value is percent-encoded, so the '/', ' ' and ':' in the time become %2F,
                // %20 and %3A in both the query and the form body, and null values are sent as
                // empty.
                string strFields = $"cid={Encode(strCid)}&idm={Encode(ObjParam.Idm)}&tid={Encode(ObjParam.Tid)}"
                                 + $"&sts={Encode(ObjParam.Sts)}&tim={Encode(strTim)}";
                // A missing HttpMethod means POST, and the name is upper-cased first, so "get"
                // also counts as GET.
                string strMethod = (ObjParam.HttpMethod ?? "POST").ToUpperInvariant();
                // Only GET puts the fields in the URL; every other method sends them as a form
                // body.
                bool blnIsQuery = strMethod == "GET";

                string strUrl = ObjParam.ServerUrlDakoku ?? "";
                // A URL that already carries a query gets the fields appended after '&'; otherwise
                // they go after '?'.
                if (blnIsQuery) strUrl += (strUrl.Contains("?") ? "&" : "?") + strFields;

                var objRequest = (HttpWebRequest)WebRequest.Create(strUrl);
                objRequest.Method = strMethod;
                // An HttpVersion that the Version constructor cannot parse throws here and ends in
                // the general catch as ExitCode.Exception.
                objRequest.ProtocolVersion = new Version(ObjParam.HttpVersion);
                objRequest.UserAgent = ObjParam.UserAgent;
                objRequest.KeepAlive = false;   // 打刻は単発のため接続を使い回さない
                // A Timeout of 0 or less keeps the HttpWebRequest defaults; a positive value
                // limits both the wait for a response and each stream read or write.
                if (ObjParam.Timeout > 0)
                {
                    objRequest.Timeout = ObjParam.Timeout;
                    objRequest.ReadWriteTimeout = ObjParam.Timeout;
                }
                // A null proxy makes the request go direct, so a proxy is used only when IsProxy
                // is set and ProxySever is not empty.
                objRequest.Proxy = (ObjParam.IsProxy && !string.IsNullOrEmpty(ObjParam.ProxySever)) ? new WebProxy(ObjParam.ProxySever) : null;

                if (!blnIsQuery)
                {
                    // ContentLength must equal the UTF-8 byte count, which here matches the string
                    // length because the encoded fields are all ASCII.
                    byte[] bytBody = Encoding.UTF8.GetBytes(strFields);
                    objRequest.ContentType = "application/x-www-form-urlencoded";
                    objRequest.ContentLength = bytBody.Length;
                    using (Stream objStream = objRequest.GetRequestStream())
                        objStream.Write(bytBody, 0, bytBody.Length);
                }

                // GetResponse throws WebException for error statuses, so this branch mostly sees
                // 2xx; any other status that does arrive here still counts as ServerError.
                using (var objResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    int intStatus = (int)objResponse.StatusCode;
                    strMessage = $"HTTP {intStatus} {objResponse.StatusDescription}";
                    return (intStatus >= 200 && intStatus < 300) ? ExitCode.OK : ExitCode.ServerError;
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response means the server answered with an error
                // status; the response is disposed after its status is read.
                if (ex.Response is HttpWebResponse objResponse)
                {
                    using (objResponse)
                        strMessage = $"HTTP {(int)objResponse.StatusCode} {objResponse.StatusDescription}";
                    return ExitCode.ServerError;
                }
                // No response at all, such as a failed name lookup, a refused connection or a
                // timeout, is reported as ConnectError with the WebExceptionStatus name.
                strMessage = $"{ex.Status} {ex.Message}";
                return ExitCode.ConnectError;
            }
            catch (Exception ex)
            {
                strMessage = $"{ex.GetType().Name} {ex.Message}";
                return ExitCode.Exception;
            }
        }

        /// <summary>URLエンコード(UTF-8)</summary>
        private static string Encode(string strValue) => Uri.EscapeDataString(strValue ?? "");

        /// <summary>ログ用の打刻情報</summary>
        private string Describe(string strTim) => $"IDM={ObjParam.Idm} TID={ObjParam.Tid} STS={ObjParam.Sts} TIM={strTim} URL={ObjParam.ServerUrlDakoku}";
    }
}
