namespace MngnTimeCommon.Constants
{
    /// <summary>
    /// アプリケーション共通の列挙型
    /// </summary>
    public static class AppEnum
    {
        /// <summary>
        /// 処理結果コード
        /// </summary>
        public enum ExitCode
        {
            /// <summary>正常終了</summary>
            OK = 0,
            /// <summary>例外発生</summary>
            Exception,
            /// <summary>サーバへ接続できなかった</summary>
            ConnectError,
            /// <summary>サーバがエラーを返した</summary>
            ServerError,
        }

        /// <summary>
        /// 未処理キュー(CSV)の項目順
        /// </summary>
        public enum QueueOrder
        {
            /// <summary>契約主コード</summary>
            Cid = 0,
            /// <summary>利用者ID</summary>
            Idm,
            /// <summary>端末名</summary>
            Tid,
            /// <summary>打刻状態</summary>
            Sts,
            /// <summary>打刻日時</summary>
            Tim,
        }

        /// <summary>
        /// ログレベル(コード1がデバッグ)
        /// </summary>
        public enum LogLevel
        {
            /// <summary>デバッグ</summary>
            Debug = 1,
            /// <summary>情報</summary>
            Info,
            /// <summary>エラー</summary>
            Error,
        }

        /// <summary>
        /// オプション設定画面の実行モード
        /// </summary>
        public enum ExecuteMode
        {
            /// <summary>打刻サービス(レジストリ)</summary>
            Stamp,
            /// <summary>打刻ボタン実行プログラム(設定ファイル)</summary>
            Button,
        }
    }
}
