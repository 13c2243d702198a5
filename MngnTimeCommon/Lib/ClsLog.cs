/*
 * Writes timestamped log lines and stamp-history lines to daily files, and raises notifications
 * through the event log, a WTSSendMessage popup on the console session, and SMTP mail. The
 * constructor turns option strings into levels, folders and SMTP settings, then at once deletes
 * log and history files older than the retention period held by ClsParam. Debug, Info and Error
 * all go through Output, which compares the level once with the log level for the file and once
 * with the notify level for the channels. Notification failures are written to the log file only,
 * never notified again, and all file appends share one lock.
 */
using MngnTimeCommon.Constants;
using MngnTimeCommon.Model;
using MngnTimeCommon.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// ログ出力・通知
    /// </summary>
    public class ClsLog
    {
        /// <summary>Dll起動パラメータ</summary>
        private readonly ClsParam objParam;
        /// <summary>通知レベルのコード</summary>
        private readonly int intNotifyLevelCode;
        /// <summary>ファイル書込みの排他用</summary>
        private readonly object objLock = new();

        /// <summary>ログレベル名(debug/info/error)</summary>
        public string LogLevelName { get; }
        /// <summary>ログレベルのコード(AppEnum.LogLevel)</summary>
        public int LogLevelCode { get; }
        /// <summary>通知レベル名(debug/info/error)</summary>
        public string NotifyLevelName { get; }
        /// <summary>ログを出力する</summary>
        public bool IsLogWrite { get; }
        /// <summary>ログの出力フォルダ</summary>
        public string LogWriteFolder { get; }
        /// <summary>履歴を出力する</summary>
        public bool IsHistoryWrite { get; }
        /// <summary>履歴の出力フォルダ</summary>
        public string HistoryWriteFolder { get; }
        /// <summary>イベントログに通知する</summary>
        public bool IsEvntlog { get; }
        /// <summary>ポップアップで通知する</summary>
        public bool IsNotifyPopup { get; }
        /// <summary>メールで通知する</summary>
        public bool IsNotifyMail { get; }
        /// <summary>通知先メールアドレス</summary>
        public string NotifyMailAddress { get; }
        /// <summary>SMTPサーバ</summary>
        public string SmtpServer { get; }
        /// <summary>SMTPポート</summary>
        public int SmtpPort { get; }
        /// <summary>SSL/TLSを使用する</summary>
        public bool SmtpSsltls { get; }
        /// <summary>SMTP認証を使用する</summary>
        public bool SmtpAuth { get; }
        /// <summary>SMTPユーザー名</summary>
        public string SmtpUser { get; }
        /// <summary>SMTPパスワード</summary>
        public string SmtpPass { get; }

        /// <summary>
        /// コンストラクタ(設定を読み、保存期間を過ぎたログ・履歴を削除する)
        /// </summary>
        /// <param name="objParam">Dll起動パラメータ</param>
        /// <param name="optsConfig">オプション設定情報</param>
        public ClsLog(ClsParam objParam, IOptionConfig optsConfig)
        {
            // objParam supplies AppName, CleanTerm, the DRYRUN flag and the history fields, so it
            // must be set before CleanFiles runs at the end.
            this.objParam = objParam;
            // An unknown or empty level falls back to debug for logging and error for notifying; a
            // value such as " INFO " is trimmed and lowered to info.
            LogLevelName = ToLevelName(optsConfig.LogLevel, "debug");
            // LogLevelName is always one of the LogLevel names here, so this case-insensitive
            // parse cannot fail.
            LogLevelCode = (int)ToLevel(LogLevelName);
            NotifyLevelName = ToLevelName(optsConfig.NotifyLevel, "error");
            intNotifyLevelCode = (int)ToLevel(NotifyLevelName);
            LogWriteFolder = optsConfig.Log;
            // A folder setting that is empty or only spaces turns file logging off, and WriteFile
            // then returns at once.
            IsLogWrite = LogWriteFolder.Trim().Length > 0;
            HistoryWriteFolder = optsConfig.History;
            IsHistoryWrite = HistoryWriteFolder.Trim().Length > 0;
            IsEvntlog = ClsParam.IsTrue(optsConfig.Eventlog);
            IsNotifyPopup = ClsParam.IsTrue(optsConfig.NotifyPopup);
            IsNotifyMail = ClsParam.IsTrue(optsConfig.NotifyMail);
            NotifyMailAddress = optsConfig.NotifyMailAddress;
            SmtpServer = optsConfig.SmtpServer;
            // Falls back to port 25 when the setting is empty or not an integer.
            SmtpPort = ClsParam.ToInt(optsConfig.SmtpPort, 25);
            SmtpSsltls = ClsParam.IsTrue(optsConfig.SmtpSsltls);
            SmtpAuth = ClsParam.IsTrue(optsConfig.SmtpAuth);
            SmtpUser = optsConfig.SmtpUser;
            SmtpPass = optsConfig.SmtpPass;

            // Runs last so its own log lines already use the levels and folders set above; cleanup
            // happens once per ClsLog instance.
            CleanFiles();
        }

        /// <summary>デバッグログ</summary>
        public void Debug(string message) => Output(message, LogLevel.Debug, null);

        /// <summary>情報ログ</summary>
        public void Info(string message) => Output(message, LogLevel.Info, null);

        /// <summary>エラーログ</summary>
        public void Error(string message) => Output(message, LogLevel.Error, null);

        /// <summary>エラーログ(例外付き)</summary>
        public void Error(string message, Exception ex) => Output(message, LogLevel.Error, ex);

        /// <summary>
        /// ログファイルに1行書き込む(ログレベルにかかわらず)
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="level">行に付けるレベル</param>
        /// <param name="ex">例外(なければnull)</param>
        public void WriteFile(string message, LogLevel level, Exception ex)
        {
            // Only the folder switch stops this write, not LogLevelCode, which is why Output
            // reports its own failures through this method directly.
            if (!IsLogWrite) return;
            // The level name is upper-cased, so LogLevel.Error prints as [ERROR]; a given
            // exception is appended in full, stack trace included, on the following lines.
            var strLine = $"{DateUtil.GetFormatedDate("yyyy/MM/dd HH:mm:ss.fff")} [{level.ToString().ToUpper()}] {message}";
            if (ex is not null) strLine += Environment.NewLine + ex;
            // One file per app and day, AppName_yyyyMMdd.log, which matches the AppName_*.log
            // pattern CleanFiles deletes by.
            AppendLine(Path.Combine(LogWriteFolder, $"{objParam.AppName}_{DateUtil.GetFormatedDate("yyyyMMdd")}.log"), strLine);
        }

        /// <summary>
        /// 打刻履歴を1行書き込む(時刻,利用者ID,端末名,打刻状態,結果)
        /// </summary>
        /// <param name="strTime">打刻日時</param>
        /// <param name="strResult">結果</param>
        public void WriteHistory(string strTime, string strResult)
        {
            if (!IsHistoryWrite) return;
            // Values are joined by commas as they are, without quoting.
            var strLine = $"{strTime},{objParam.Idm},{objParam.Tid},{objParam.Sts},{strResult}";
            // History goes to AppName_history_yyyyMMdd.log, which also matches CleanFiles'
            // AppName_*.log pattern, so history ages out with the logs.
            AppendLine(Path.Combine(HistoryWriteFolder, $"{objParam.AppName}_history_{DateUtil.GetFormatedDate("yyyyMMdd")}.log"), strLine);
        }

        /// <summary>
        /// 未送信の打刻情報が残っていれば、その件数をエラーとして通知する
        /// </summary>
        public void ResendingNotify()
        {
            var intCount = objParam.UnprocessedQueues.Count;
            // Goes through Error, so the count is also sent to every enabled notification channel
            // unless the notify level is above error.
            if (intCount > 0) Error($"未送信の打刻情報が{intCount}件あります。");
        }

        /// <summary>
        /// 指定セッションにメッセージを表示する(応答を待たない)。失敗しても例外を出さない
        /// </summary>
        /// <param name="title">タイトル</param>
        /// <param name="message">メッセージ</param>
        /// <param name="sessionId">セッションID</param>
        public static void TerminalToMessageSend(string title, string message, int sessionId)
        {
            // A false result from SendMessage is discarded too, so neither a failed call nor a
            // thrown exception reaches the caller.
            try
            {
                SendMessage(title, message, sessionId);
            }
            catch (Exception)
            {
                // 表示できなくても呼出元の処理は続ける
            }
        }

        /// <summary>
        /// WTSSendMessageでメッセージを表示する(MB_OK、応答を待たない)
        /// </summary>
        /// <returns>WTSSendMessageの結果</returns>
        private static bool SendMessage(string title, string message, int sessionId)
        {
            // MB_OK with timeout 0 and bWait false shows a single OK button and returns without a
            // response, so the out response is dropped.
            const int MB_OK = 0;
            return Win32Api.WTSSendMessage(IntPtr.Zero, sessionId, title, ByteLength(title), message, ByteLength(message), MB_OK, 0, out _, false);
        }

        /// <summary>
        /// ネイティブに渡す文字列のバイト数(WindowsはUTF-16、それ以外はUTF-8)
        /// </summary>
        private static int ByteLength(string strText)
        {
            // WTSSendMessage marshals strings as UTF-16 on Windows, so the length is two bytes per
            // UTF-16 unit; for example "Error" gives 10.
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? Encoding.Unicode.GetByteCount(strText) : Encoding.UTF8.GetByteCount(strText);
        }

        /// <summary>
        /// レベル以上ならログに書き、通知レベル以上なら有効な経路で通知する
        /// </summary>
        private void Output(string message, LogLevel level, Exception ex)
        {
            // Levels compare as integers, so with log level info a Debug call writes nothing while
            // Info and Error are written.
            if ((int)level >= LogLevelCode) WriteFile(message, level, ex);
            // Notifying is decided separately from file logging: with notify level error, an Info
            // line is logged but not notified.
            if ((int)level < intNotifyLevelCode) return;

            // Channels get only the exception's message, not its stack trace, which stays in the
            // log file.
            var strText = ex is null ? message : message + Environment.NewLine + ex.Message;
            if (IsEvntlog)
            {
                try
                {
                    // The event source is AppName; Error maps to an error entry and every other
                    // level to an information entry.
                    EventLog.WriteEntry(objParam.AppName, strText, level == LogLevel.Error ? EventLogEntryType.Error : EventLogEntryType.Information);
                }
                catch (Exception exEvent)
                {
                    WriteFile("イベントログに出力できませんでした。", LogLevel.Error, exEvent);
                }
            }
            if (IsNotifyPopup)
            {
                try
                {
                    // Shows on the active console session; a false result is turned into a
                    // Win32Exception from the last error so it is logged like a thrown failure.
                    if (!SendMessage(objParam.AppName, strText, (int)Win32Api.WTSGetActiveConsoleSessionId()))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                catch (Exception exPopup)
                {
                    WriteFile("ポップアップで通知できませんでした。", LogLevel.Error, exPopup);
                }
            }
            if (IsNotifyMail)
            {
                try
                {
                    // The subject is "[AppName] LEVEL", for example "[X] ERROR" for an Error call
                    // when AppName is X.
                    SendMail($"[{objParam.AppName}] {level.ToString().ToUpper()}", strText);
                }
                catch (Exception exMail)
                {
                    WriteFile("メールで通知できませんでした。", LogLevel.Error, exMail);
                }
            }
        }

        /// <summary>
        /// 通知先メールアドレスにメールを送る
        /// </summary>
        private void SendMail(string strSubject, string strBody)
        {
            using var objMail = new MailMessage();
            objMail.To.Add(NotifyMailAddress);
            // The first recipient is reused as the sender; an empty or malformed NotifyMailAddress
            // makes To.Add throw, which Output catches and logs.
            objMail.From = objMail.To[0];
            objMail.Subject = strSubject;
            objMail.Body = strBody;
            objMail.SubjectEncoding = Encoding.UTF8;
            objMail.BodyEncoding = Encoding.UTF8;

            using var objSmtp = new SmtpClient(SmtpServer, SmtpPort) { EnableSsl = SmtpSsltls };
            // Credentials are set only when SMTP auth is on; otherwise the client sends without
            // them.
            if (SmtpAuth) objSmtp.Credentials = new NetworkCredential(SmtpUser, SmtpPass);
            // Send blocks until the server answers, so a slow server delays whoever called Output.
            objSmtp.Send(objMail);
        }

        /// <summary>
        /// 保存期間(CleanTerm日)を過ぎたログ・履歴を削除する。DRYRUNモードでは一覧をログに書くだけ
        /// </summary>
        private void CleanFiles()
        {
            // Zero or a negative CleanTerm turns cleanup off, and ClsParam makes 0 the default.
            if (objParam.CleanTerm <= 0) return;
            // Example: CleanTerm 30 selects files last written more than 30 days before
            // DateUtil.Now.
            var dtLimit = DateUtil.Now().AddDays(-objParam.CleanTerm);
            var strFolders = new[] { IsLogWrite ? LogWriteFolder : null, IsHistoryWrite ? HistoryWriteFolder : null };
            // Disabled outputs and missing folders are dropped, and Distinct gives one pass when
            // logs and history share a folder, so no file is visited twice.
            foreach (var strFolder in strFolders.Where(x => x is not null && Directory.Exists(x)).Distinct())
            {
                foreach (var strFile in Directory.GetFiles(strFolder, objParam.AppName + "_*.log"))
                {
                    // Age is judged by last write time, not by the date in the file name.
                    if (File.GetLastWriteTime(strFile) >= dtLimit) continue;
                    // DRYRUN lists each old file at info level through WriteFile, regardless of
                    // the log level, and deletes nothing.
                    if (objParam.IsDryRun)
                    {
                        WriteFile("保存期間を過ぎたファイル(非削除一覧表示モード)：" + strFile, LogLevel.Info, null);
                        continue;
                    }
                    try
                    {
                        File.Delete(strFile);
                        // Goes through Debug, so this line is written only when the log level is
                        // debug.
                        Debug("保存期間を過ぎたファイルを削除しました。" + strFile);
                    }
                    catch (Exception ex)
                    {
                        WriteFile("保存期間を過ぎたファイルを削除できませんでした。" + strFile, LogLevel.Error, ex);
                    }
                }
            }
        }

        /// <summary>
        /// ファイルに1行追記する(スレッド間で排他。書けなくても例外を出さない)
        /// </summary>
        private void AppendLine(string strPath, string strLine)
        {
            // One lock per instance guards both log and history appends, so lines from concurrent
            // threads are appended whole.
            lock (objLock)
            {
                try
                {
                    // The folder is created on each write, so a missing or removed folder does not
                    // stop logging.
                    Directory.CreateDirectory(Path.GetDirectoryName(strPath));
                    File.AppendAllText(strPath, strLine + Environment.NewLine, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    // A failed write goes only to debugger output, since reporting through
                    // WriteFile would end up in this same method; callers never see the error.
                    System.Diagnostics.Debug.WriteLine(ex);
                }
            }
        }

        /// <summary>レベル名(debug/info/error以外は既定値)</summary>
        private static string ToLevelName(string value, string defaultName)
        {
            // Null becomes an empty string, which matches no level name and so yields the default.
            var strName = (value ?? "").Trim().ToLower();
            return Enum.GetNames(typeof(LogLevel)).Any(x => x.ToLower() == strName) ? strName : defaultName;
        }

        /// <summary>レベル名からレベル</summary>
        private static LogLevel ToLevel(string strName)
        {
            // Case-insensitive, so "info" parses to LogLevel.Info.
            return (LogLevel)Enum.Parse(typeof(LogLevel), strName, true);
        }
    }
}
