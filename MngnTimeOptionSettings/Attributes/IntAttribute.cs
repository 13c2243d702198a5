/*
 * Validates that an option's text is a whole number.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace MngnTimeOptionSettings.Attributes
{
    /// <summary>
    /// 半角整数(符号可)の入力チェック。空は必須チェックに任せる
    /// </summary>
    public class IntAttribute : ValidationAttribute
    {
        /// <summary>コンストラクタ</summary>
        /// <param name="errorMessage">エラーメッセージ</param>
        public IntAttribute(string errorMessage) : base(errorMessage) { }

        /// <summary>入力値が正しければ真</summary>
        public override bool IsValid(object value)
        {
            var text = value as string;
            // \z rejects a trailing newline that $ would allow. '+5' and '-5' pass, while ' 5',
            // '1.5' and full-width digits fail, and the size of the number is not checked.
            return string.IsNullOrEmpty(text) || Regex.IsMatch(text, @"^[+-]?[0-9]+\z");
        }
    }
}
