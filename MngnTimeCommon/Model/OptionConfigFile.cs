/*
 * Loads and saves the options in the appSettings section of a program's .config file, with one
 * entry per option name.
 */
using System.Configuration;

namespace MngnTimeCommon.Model
{
    /// <summary>
    /// 打刻ボタン実行プログラムの設定ファイル(appSettings)のオプション設定情報
    /// </summary>
    public class OptionConfigFile : OptionConfigBase
    {
        /// <summary>設定ファイル</summary>
        private readonly Configuration objConfig;

        /// <summary>
        /// コンストラクタ(設定ファイルから読み込む)
        /// </summary>
        /// <param name="configFilePath">打刻ボタン実行プログラムのパス</param>
        public OptionConfigFile(string configFilePath)
        {
            // OpenExeConfiguration takes the program's path and opens the .config file beside it;
            // a missing entry leaves a null value, which reads as empty.
            objConfig = ConfigurationManager.OpenExeConfiguration(configFilePath);
            foreach (var key in Keys)
                Values[key] = objConfig.AppSettings.Settings[key]?.Value;
        }

        /// <summary>設定ファイルに書き込む</summary>
        public override void Save()
        {
            var objSettings = objConfig.AppSettings.Settings;
            foreach (var key in Keys)
            {
                // Missing entries are added, so after saving the file holds every option.
                if (objSettings[key] is null) objSettings.Add(key, Get(key));
                else objSettings[key].Value = Get(key);
            }
            // Modified mode writes only the parts that changed.
            objConfig.Save(ConfigurationSaveMode.Modified);
        }
    }
}
