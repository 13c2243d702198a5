/*
 * Loads and saves the options as registry values under HKEY_LOCAL_MACHINE\SOFTWARE, in a subkey
 * named after the app.
 */
using Microsoft.Win32;

namespace MngnTimeCommon.Model
{
    /// <summary>
    /// レジストリ(HKEY_LOCAL_MACHINE\SOFTWARE\アプリ名)のオプション設定情報
    /// </summary>
    public class OptionConfigRegistory : OptionConfigBase
    {
        /// <summary>レジストリキーのパス</summary>
        private readonly string strKeyPath;

        /// <summary>
        /// コンストラクタ(レジストリから読み込む)
        /// </summary>
        /// <param name="appName">アプリ名</param>
        public OptionConfigRegistory(string appName)
        {
            strKeyPath = @"SOFTWARE\" + appName;
            using var objKey = Registry.LocalMachine.OpenSubKey(strKeyPath);
            // When the key does not exist, every option stays unset and reads as an empty string.
            if (objKey is null) return;
            foreach (var key in Keys)
                Values[key] = objKey.GetValue(key)?.ToString();
        }

        /// <summary>レジストリに書き込む</summary>
        public override void Save()
        {
            // CreateSubKey opens the key for writing or creates it. Each option is written as a
            // string value, empty ones included.
            using var objKey = Registry.LocalMachine.CreateSubKey(strKeyPath);
            foreach (var key in Keys)
                objKey.SetValue(key, Get(key));
        }
    }
}
