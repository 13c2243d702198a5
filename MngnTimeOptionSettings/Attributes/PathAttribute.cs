/*
 * Validates a folder-path option by rejecting characters that Windows paths cannot contain.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace MngnTimeOptionSettings.Attributes
{
    /// <summary>
    /// フォルダのパスとして使用できない文字(制御文字と &lt; &gt; " | ? *)のチェック。空は必須チェックに任せる
    /// </summary>
    public class PathAttribute : ValidationAttribute
    {
        /// <summary>コンストラクタ</summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        public PathAttribute(string errorMessage) : base(errorMessage) { }

        /// <summary>入力値が正しければ真</summary>
        public override bool IsValid(object value)
        {
            var text = value as string;
            // Colons and backslashes are allowed, so a drive path with folders passes; any control
            // character, such as a tab or a newline, fails.
            return string.IsNullOrEmpty(text) || !text.Any(c => char.IsControl(c) || "<>\"|?*".IndexOf(c) >= 0);
        }
    }
}
