namespace MngnTimeCommon.Constants
{
    /// <summary>
    /// ログ・通知に関する定数
    /// </summary>
    public static class LogOrNotify
    {
        /// <summary>未送信の打刻情報を再送する期間(日)。これより古い打刻情報は破棄する</summary>
        public const int ResendingPeriod = 30;
    }
}
