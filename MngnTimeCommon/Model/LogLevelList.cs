/*
 * Supplies the choices for the log-level and notify-level drop-downs, pairing the stored Key with
 * its displayed Value.
 */
using System.Collections.ObjectModel;

namespace MngnTimeCommon.Model
{
    /// <summary>
    /// ログレベル・通知レベルのドロップダウンリスト項目
    /// </summary>
    public class LogLevelList
    {
        /// <summary>キー(保存する値)</summary>
        public string Key { get; set; }

        /// <summary>表示名</summary>
        public string Value { get; set; }

        /// <summary>ログレベルの一覧を新しく作成する</summary>
        public static ObservableCollection<LogLevelList> GetLogLevelList()
        {
            // A new collection with new items is built on every call, so each list can be bound on
            // its own. Key is the value that is saved and matched against.
            return new ObservableCollection<LogLevelList>
            {
                new LogLevelList { Key = "debug", Value = "DEBUG" },
                new LogLevelList { Key = "info", Value = "INFO" },
                new LogLevelList { Key = "error", Value = "ERROR" },
            };
        }
    }
}
