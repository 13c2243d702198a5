/*
 * Runs the option-settings view model from the command line. It loads options from the registry or
 * from a program's .config file, applies Name=Value arguments to the matching view-model
 * properties, and runs every validation that the settings screen would. It saves only when nothing
 * failed. The exit code separates a saved run, a run with errors, and a wrong command line.
 */
using MngnTimeCommon.Model;
using MngnTimeOptionSettings.ViewModels;
using Reactive.Bindings;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using static MngnTimeCommon.Constants.AppEnum;

namespace OptionSettings
{
    /// <summary>
    /// オプション設定画面(OptionSettingViewModel)のコンソール版
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 設定を読み込み、引数の値を項目に反映し、入力チェックのエラーがなければ保存する
        /// </summary>
        /// <param name="args">アプリ名 または --file 打刻ボタン実行プログラムのパス、続けて 項目名=値 …</param>
        /// <returns>0：保存した、1：エラーがあり保存しなかった、2：使い方の誤り</returns>
        private static int Main(string[] args)
        {
            // With --file, the target path is the second argument and the Name=Value pairs start
            // at the third; otherwise the target is the app name and the pairs start at the
            // second.
            var blnFile = args.FirstOrDefault() == "--file";
            var strTarget = args.ElementAtOrDefault(blnFile ? 1 : 0);
            // No target at all, or a --file path that does not exist, prints the message and exits
            // with 2 before anything is loaded.
            var strUsage = strTarget is null ? "usage: OptionSettings.exe {APPNAME | --file PATH} [Name=Value ...]"
                : blnFile && !File.Exists(strTarget) ? "打刻ボタン実行プログラムがありません：" + strTarget : null;
            if (strUsage is not null)
            {
                Console.Error.WriteLine(strUsage);
                return 2;
            }
            using var objVm = new OptionSettingViewModel();
            // Button mode reads the program's .config file; Stamp mode reads the registry under
            // the app name.
            if (blnFile) objVm.GetConfigValue(ExecuteMode.Button, configFilePath: strTarget);
            else objVm.GetConfigValue(ExecuteMode.Stamp, strTarget);
            var intErrors = 0;
            foreach (var strArg in args.Skip(blnFile ? 2 : 1))
            {
                var strError = SetValue(objVm, strArg);
                if (strError is not null) Console.WriteLine($"{strArg}: {strError}");
                // Bad arguments are counted, but the rest are still applied, so all problems are
                // reported in one run.
                intErrors += strError is null ? 0 : 1;
            }
            // 保存ボタンと同様に全項目をチェックし直す
            foreach (var objProp in typeof(OptionSettingViewModel).GetProperties())
            {
                var objValue = objProp.GetValue(objVm);
                // ForceValidate runs each property's checks even for values that were never
                // changed, as the save button does.
                if (objValue is ReactiveProperty<string> objText) objText.ForceValidate();
                if (objValue is ReactiveProperty<bool> objFlag) objFlag.ForceValidate();
                if (objValue is not INotifyDataErrorInfo objInfo || !objInfo.HasErrors) continue;
                foreach (var objError in objInfo.GetErrors(null)) Console.WriteLine($"{objProp.Name}: {objError}");
                // A property counts as one error however many messages it has.
                intErrors++;
            }

            // 保存ボタン：パスワードはパスワード欄の入力値を渡す
            var strSaved = blnFile ? strTarget + ".config" : @"HKEY_LOCAL_MACHINE\SOFTWARE\" + strTarget;
            // The handler must be subscribed before Execute; otherwise executing would save
            // nothing.
            objVm.ExecuteCommand.Subscribe(() => objVm.SaveConfigValue(objVm.SmtpPass.Value));
            // CanExecute is checked as well, so the command's own condition can still block a save
            // when no errors were counted.
            var blnSave = intErrors == 0 && objVm.ExecuteCommand.CanExecute();
            if (blnSave) objVm.ExecuteCommand.Execute();
            Console.WriteLine(blnSave ? $"保存しました：{strSaved}" : $"保存しませんでした(エラー {intErrors} 件)：{strSaved}");
            return blnSave ? 0 : 1;
        }

        /// <summary>
        /// 項目名=値 を画面の項目に反映する
        /// </summary>
        /// <returns>誤りのメッセージ(反映できた時はnull)</returns>
        private static string SetValue(OptionSettingViewModel objVm, string strArg)
        {
            var intPos = strArg.IndexOf('=');
            // An argument without '=', or one that starts with '=', leaves objProp null and gets
            // the default message. Names match regardless of case, so a lower-case name still
            // finds its property.
            var objProp = intPos > 0 ? typeof(OptionSettingViewModel).GetProperty(strArg.Substring(0, intPos), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
            var strValue = strArg.Substring(intPos + 1);
            // A property whose current value is null matches no case and also gets the default
            // message.
            switch (objProp?.GetValue(objVm))
            {
                case ReactiveProperty<string> objText:
                    objText.Value = strValue;
                    return null;
                case ReactiveProperty<bool> objFlag:
                    // bool.TryParse accepts true or false in any letter case.
                    if (!bool.TryParse(strValue, out var blnValue)) return "true か false を指定してください";
                    objFlag.Value = blnValue;
                    return null;
                case LogLevelList:
                    // Only LogLevel is matched against LogLevels; any other LogLevelList property
                    // is matched against NotifyLevels.
                    var objLevels = objProp.Name == nameof(objVm.LogLevel) ? objVm.LogLevels : objVm.NotifyLevels;
                    // The value is compared with each Key ignoring case, so 'INFO' selects the
                    // item whose Key is 'info', and that listed item itself is then assigned.
                    var objLevel = objLevels.FirstOrDefault(l => l.Key.Equals(strValue, StringComparison.OrdinalIgnoreCase));
                    if (objLevel is null) return "次のいずれかを指定してください：" + string.Join(", ", objLevels.Select(l => l.Key));
                    objProp.SetValue(objVm, objLevel);
                    return null;
                default:
                    return "項目名=値 の形で、設定項目の名前を指定してください";
            }
        }
    }
}
