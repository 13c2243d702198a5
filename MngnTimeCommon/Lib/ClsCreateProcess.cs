/*
 * Launches a command line under the user of the active console session from a service process, and
 * blocks until that launched process exits. StartProcess takes the session's user token,
 * duplicates it as a primary token and enables two privileges on it. It then builds that user's
 * environment block, calls CreateProcessAsUser and waits on the new process. Each checked failure
 * is sent to the session through ClsLog.TerminalToMessageSend, thrown as a Win32Exception, caught
 * once and returned as text in message. The finally block releases the environment block and the
 * token, process and thread handles on every path.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;
using MngnTimeCommon.Constants;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// SYSTEMユーザーで実行されているサービスから現在ログオン中のユーザーの権限でプロセス起動する
    /// </summary>
    /// <remarks>
    /// サービスを実行しているのは「システム」ユーザーのため、
    /// 画面表示のモジュールを起動するにはログオン中のユーザの権限で
    /// 起動しないと失敗する。
    /// このクラスはそれらの問題をクリアして起動するためのクラス。
    /// </remarks>
    public class ClsCreateProcess
    {
        /// <summary>
        /// 現在ログオン中のユーザーの権限でプロセスを起動するメソッド
        /// </summary>
        /// <param name="commandLine">Cドライブ直下まで含めた起動ファイルの名称</param>
        /// <param name="message">処理結果のメッセージ</param>
        /// <returns>プロセスの起動処理に成功したときにTrueを返す</returns>
        public static bool StartProcess(string commandLine, out string message)
        {
            // === ローカル変数の宣言 ============================
            var isSucceeded = false;
            // Text is added only in the catch block, so message comes back empty after a run
            // without exceptions.
            var messageBldr = new StringBuilder();
            IntPtr hToken_System = default;
            var hToken_UserPrimary = IntPtr.Zero;
            var pEnv = IntPtr.Zero;
            var objProcInfo = new Win32Api.PROCESS_INFORMATION();
            var objStartInfo = new Win32Api.STARTUPINFO();
            // Declared outside the try block so the catch block can still address the session; it
            // stays 0 until WTSGetActiveConsoleSessionId returns.
            var sessionIdForLogmeIn = 0u;

            // ===================================================
            // [try]
            try
            {
                // ===============================================
                // 現在ログオン中のユーザーのセッションIDを取得
                // ===============================================
                sessionIdForLogmeIn = Win32Api.WTSGetActiveConsoleSessionId();

                // =====================================================
                // 現在ログオン中のユーザーのトークンを取得
                // =====================================================
                if (Win32Api.WTSQueryUserToken(sessionIdForLogmeIn, out hToken_System) == false)
                {
                    // システムエラーのコード
                    var lastError = Marshal.GetLastWin32Error().ToString();
                    // After this message the exception is caught below and reported again, so each
                    // failure sends two messages to the session: this specific one and the generic
                    // one from the catch block.
                    ClsLog.TerminalToMessageSend("Message", "WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => " + lastError, (int)sessionIdForLogmeIn);
                    throw new Win32Exception("WtsApi32.WTSQueryUserToken Fail: GetLastWin32Error => " + lastError);
                }

                // 取得したトークンをプライマリトークンとして複製する(MAXIMUM_ALLOWED)
                var objSecurityAttributes = new Win32Api.SECURITY_ATTRIBUTES();
                // The structure's Length must hold its own marshalled size before it is passed by
                // reference.
                objSecurityAttributes.Length = Marshal.SizeOf(objSecurityAttributes);
                // The return value is not inspected. Success is judged afterwards by whether
                // hToken_UserPrimary is non-zero, and 0x02000000 asks for the maximum access
                // allowed.
                Win32Api.DuplicateTokenEx(
                    hToken_System,
                    0x02000000u,
                    ref objSecurityAttributes,
                    Win32Api.SECURITY_IMPERSONATION_LEVEL.SecurityIdentification,
                    Win32Api.TOKEN_TYPE.TokenPrimary,
                    out hToken_UserPrimary
                );

                // =============================================================
                // [if]トークンの複製に成功した場合
                // =============================================================
                if (hToken_UserPrimary != IntPtr.Zero)
                {
                    // PrivilegeCount is 1 because the structure carries a single
                    // LUID_AND_ATTRIBUTES entry.
                    var objTokenPriv = new Win32Api.TOKEN_PRIVILEGES();
                    objTokenPriv.PrivilegeCount = 1;
                    objTokenPriv.Privileges = new Win32Api.LUID_AND_ATTRIBUTES();
                    // The same objTokenPriv is reused for both privileges. Each AdjustTokenPrivileges
                    // call enables only the one LUID stored in it at that moment.
                    objTokenPriv.Privileges.Attributes = Win32Api.SE_PRIVILEGE_ENABLED;

                    ulong id = 0;
                    // A null system name looks up the privilege on the local machine. The results
                    // of these lookups and adjustments are not inspected, so the method goes on to
                    // CreateProcessAsUser either way.
                    Win32Api.LookupPrivilegeValue(null, "SeAssignPrimaryTokenPrivilege", ref id);
                    objTokenPriv.Privileges.Luid = id;
                    Win32Api.AdjustTokenPrivileges(hToken_UserPrimary, false, ref objTokenPriv, 0, IntPtr.Zero, IntPtr.Zero);

                    Win32Api.LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", ref id);
                    objTokenPriv.Privileges.Luid = id;
                    Win32Api.AdjustTokenPrivileges(hToken_UserPrimary, false, ref objTokenPriv, 0, IntPtr.Zero, IntPtr.Zero);

                    // cb must equal the structure's marshalled size. With dwFlags 0, the window
                    // position, size, show and standard handle fields are ignored.
                    objStartInfo.cb = Marshal.SizeOf(objStartInfo);
                    objStartInfo.lpReserved = null;
                    objStartInfo.lpDesktop = null;
                    objStartInfo.lpTitle = null;
                    objStartInfo.dwX = 0;
                    objStartInfo.dwY = 0;
                    objStartInfo.dwXSize = 0;
                    objStartInfo.dwYSize = 0;
                    objStartInfo.dwXCountChars = 0;
                    objStartInfo.dwYCountChars = 0;
                    objStartInfo.dwFillAttribute = 0;
                    objStartInfo.dwFlags = 0;
                    objStartInfo.wShowWindow = 0;
                    objStartInfo.cbReserved2 = 0;
                    objStartInfo.lpReserved2 = IntPtr.Zero;
                    objStartInfo.hStdInput = IntPtr.Zero;
                    objStartInfo.hStdOutput = IntPtr.Zero;
                    objStartInfo.hStdError = IntPtr.Zero;
                    // Zeroed so the finally block passes zero to CloseHandle if
                    // CreateProcessAsUser is never reached.
                    objProcInfo.hProcess = IntPtr.Zero;
                    objProcInfo.hThread = IntPtr.Zero;
                    objProcInfo.dwProcessId = 0;
                    objProcInfo.dwThreadId = 0;

                    // 起動オプション(CREATE_NEW_CONSOLE | NORMAL_PRIORITY_CLASS)
                    int intStartupOption = 48;
                    // With bInherit true, the block also takes variables from this process's
                    // environment. On success the flags become 48 | 1024 = 1072, which the block's
                    // Unicode contents require.
                    if (Win32Api.CreateEnvironmentBlock(out pEnv, hToken_UserPrimary, true))
                    {
                        // CREATE_UNICODE_ENVIRONMENT
                        intStartupOption = intStartupOption | 1024;
                    }
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", string.Format("CreateEnvironmentBlock() FAILED (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionIdForLogmeIn);
                        // Cleared before throwing so the finally block does not try to destroy a
                        // block that was never created.
                        pEnv = IntPtr.Zero;
                        throw new Win32Exception(string.Format("CreateEnvironmentBlock() FAILED (Last Error: {0})", Marshal.GetLastWin32Error()));
                    }

                    // 現在ログインしているユーザ権限でプロセスを起動する
                    if (Win32Api.CreateProcessAsUser(
                        hToken_UserPrimary,
                        null,
                        commandLine,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        false,
                        intStartupOption,
                        pEnv,
                        null,
                        ref objStartInfo,
                        out objProcInfo))
                    {
                        // Set here, before the wait and the environment cleanup. If
                        // DestroyEnvironmentBlock later fails, the catch block adds text to
                        // message but the method still returns true.
                        isSucceeded = true;
                    }
                    else
                    {
                        ClsLog.TerminalToMessageSend("Message", string.Format("CreateProcessAsUser() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionIdForLogmeIn);
                        throw new Win32Exception(string.Format("CreateProcessAsUser() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                    };

                    // プロセスが終了するまで待機する
                    Win32Api.WaitForSingleObject(objProcInfo.hProcess, uint.MaxValue);

                    // 環境ブロックを破棄する
                    if (Win32Api.DestroyEnvironmentBlock(pEnv) == false)
                    {
                        // Reached only after the child process exits, because the wait above uses
                        // uint.MaxValue, the infinite timeout, so the caller stays blocked for the
                        // child's whole lifetime.
                        ClsLog.TerminalToMessageSend("Message", string.Format("DestroyEnvironmentBlock() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionIdForLogmeIn);
                        throw new Win32Exception(string.Format("DestroyEnvironmentBlock() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                    }
                    // Cleared so the finally block does not destroy the same block a second time.
                    pEnv = IntPtr.Zero;

                    isSucceeded = true;
                }
                else
                {
                    // =============================================================
                    // [else]トークンの複製に失敗した場合
                    // =============================================================
                    ClsLog.TerminalToMessageSend("Message", string.Format("DuplicateTokenEx() failed (Last Error: {0})", Marshal.GetLastWin32Error()), (int)sessionIdForLogmeIn);
                    // Covers a zero hToken_UserPrimary, so a user token that could not be
                    // duplicated never reaches CreateProcessAsUser.
                    throw new Win32Exception(string.Format("DuplicateTokenEx() failed (Last Error: {0})", Marshal.GetLastWin32Error()));
                }
            }
            // ========================================================
            // [catch]
            // ========================================================
            catch (Exception ex)
            {
                // ex.Message covers both these Win32Exceptions and any other exception raised in
                // the try block.
                ClsLog.TerminalToMessageSend("Message", "[ClsCreateProcess.StartProcess()]エラーが発生しました。: " + ex.Message, (int)sessionIdForLogmeIn);
                messageBldr.AppendLine("[ClsCreateProcess.StartProcess()]エラーが発生しました。: " + ex.Message);
            }
            // ========================================================
            // [finally]
            // ========================================================
            finally
            {
                // This runs on every path. Handles that were never obtained are still IntPtr.Zero
                // and are passed to CloseHandle as they are. An environment block not yet destroyed
                // (a failure after it was built) is destroyed here.
                if (pEnv != IntPtr.Zero) Win32Api.DestroyEnvironmentBlock(pEnv);
                // Closing the process and thread handles does not end the launched process; it
                // only releases this process's references to it.
                Win32Api.CloseHandle(hToken_System);
                Win32Api.CloseHandle(hToken_UserPrimary);
                Win32Api.CloseHandle(objProcInfo.hProcess);
                Win32Api.CloseHandle(objProcInfo.hThread);
            }

            // ========================================================
            // [戻値]
            // ========================================================
            message = messageBldr.ToString();
            // True only when CreateProcessAsUser succeeded; every earlier failure leaves it false.
            return isSucceeded;
        }
    }
}
