/*
 * Tests OptionSettingViewModel against both stores: loading values and level keys from the
 * registry in Stamp mode or from an exe's config file otherwise, saving every reactive property
 * back, and validation that blocks ExecuteCommand until fields are fixed. The helpers reach the
 * view model's ReactiveProperty members by name through reflection, so setting values and
 * collecting errors work for any property without naming each one. Each test runs with the
 * immediate scheduler set in the constructor.
 */
using Microsoft.Win32;
using MngnTimeCommon.Model;
using MngnTimeOptionSettings.ViewModels;
using Reactive.Bindings;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using Xunit;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTime.Tests
{
    public class ViewModelTests : IDisposable
    {
        // Under xunit's SynchronizationContext ReactiveProperty would raise changes later through it,
        // so CanExecute could lag; the example has none, and gets them at once, as here.
        public ViewModelTests() => ReactivePropertyScheduler.SetDefault(ImmediateScheduler.Instance);

        /// <summary>
        /// Runs after each test, resetting the scheduler factory that the constructor set.
        /// </summary>
        public void Dispose() => ReactivePropertyScheduler.SetDefaultSchedulerFactory(null);

        /// <summary>The store of the mode: the registry by app name, or the config file of an exe.</summary>
        private static IOptionConfig Store(ExecuteMode mode, string target) =>
            mode == ExecuteMode.Stamp ? new OptionConfigRegistory(target) : new OptionConfigFile(target);

        private static OptionSettingViewModel Load(ExecuteMode mode, string target)
        {
            var vm = new OptionSettingViewModel();
            // Stamp mode passes the app name as the second argument, while other modes pass the
            // exe path as configFilePath.
            if (mode == ExecuteMode.Stamp) vm.GetConfigValue(mode, target);
            else vm.GetConfigValue(mode, configFilePath: target);
            return vm;
        }

        /// <summary>Re-runs every check, as the save button does, and returns "Name: error" for each error.</summary>
        private static string[] Errors(OptionSettingViewModel vm)
        {
            var errors = new System.Collections.Generic.List<string>();
            foreach (var prop in vm.GetType().GetProperties())
            {
                var value = prop.GetValue(vm);
                (value as ReactiveProperty<string>)?.ForceValidate();
                (value as ReactiveProperty<bool>)?.ForceValidate();
                // Only properties that implement INotifyDataErrorInfo carry errors, and each error
                // is prefixed with its property name.
                if (value is INotifyDataErrorInfo info && info.HasErrors)
                    errors.AddRange(info.GetErrors(null).Cast<object>().Select(e => prop.Name + ": " + e));
            }
            return errors.ToArray();
        }

        /// <summary>Sets "Name=Value" on the view model's string or bool property.</summary>
        private static void Set(OptionSettingViewModel vm, params string[] settings)
        {
            foreach (var setting in settings)
            {
                // The limit of 2 keeps any later "=" as part of the value.
                var parts = setting.Split(new[] { '=' }, 2);
                var value = vm.GetType().GetProperty(parts[0]).GetValue(vm);
                // Bool properties need "true" or "false" text for bool.Parse. Any other property
                // is cast to ReactiveProperty<string>.
                if (value is ReactiveProperty<bool> flag) flag.Value = bool.Parse(parts[1]);
                else ((ReactiveProperty<string>)value).Value = parts[1];
            }
        }

        [Theory]
        [InlineData(ExecuteMode.Stamp)]
        [InlineData(ExecuteMode.Button)]
        public void LoadsAndSavesTheStoreOfTheMode(ExecuteMode mode)
        {
            var app = "MngnTimeTest" + Guid.NewGuid().ToString("N");
            var folder = TestUtil.NewFolder();
            // Stamp mode's target is the app name and the other mode's is the exe path. The exe
            // file is created in either case.
            var target = mode == ExecuteMode.Stamp ? app : Path.Combine(folder, "Button.exe");
            File.WriteAllText(Path.Combine(folder, "Button.exe"), "");
            try
            {
                var store = Store(mode, target);
                store.Cid = "1234";
                store.Timeout = "5000";
                // The values mix letter case on purpose, and the view model is expected to read
                // them as flags and map the levels to lower-case keys.
                store.LoggedOn = "True";
                store.LockSleepStamp = "TRUE";
                store.Proxy = "false";
                store.LogLevel = "INFO";
                store.NotifyLevel = "Debug";
                store.Save();
                using (var vm = Load(mode, target))
                {
                    Assert.Equal("1234", vm.Cid.Value);
                    Assert.Equal("5000", vm.Timeout.Value);
                    Assert.True(vm.IsLoggedOn.Value);
                    Assert.True(vm.IsLockSleepStamp.Value);
                    Assert.False(vm.IsProxy.Value);
                    // Eventlog was never saved and reads as false.
                    Assert.False(vm.IsEventlog.Value);
                    Assert.Equal("info", vm.LogLevel.Key);
                    Assert.Equal("debug", vm.NotifyLevel.Key);
                }

                store = Store(mode, target);
                // An unknown log level is expected to load as debug, and an empty notify level as
                // error.
                store.LogLevel = "verbose";
                store.NotifyLevel = "";
                store.Save();
                using (var vm = Load(mode, target))
                {
                    Assert.Equal("debug", vm.LogLevel.Key);
                    Assert.Equal("error", vm.NotifyLevel.Key);

                    // Each string property is set to its own name and the flags alternate; the store gets all 25.
                    var props = vm.GetType().GetProperties().Where(p => p.PropertyType.Name.StartsWith("ReactiveProperty")).ToList();
                    // For example, a bool property at index 4 gets "true" and one at index 5 gets
                    // "false". String properties get their own names, so two swapped fields would
                    // show up in the compare.
                    var values = props.Select((p, n) => p.PropertyType == typeof(ReactiveProperty<bool>) ? (n % 2 == 0 ? "true" : "false") : p.Name).ToList();
                    Set(vm, props.Select((p, n) => p.Name + "=" + values[n]).ToArray());
                    // Levels are chosen from their lists by key, because they are not reactive
                    // properties.
                    vm.LogLevel = vm.LogLevels.Single(l => l.Key == "error");
                    vm.NotifyLevel = vm.NotifyLevels.Single(l => l.Key == "info");
                    // The password is passed to SaveConfigValue separately and is expected to
                    // replace the SmtpPass property value in the store.
                    vm.SaveConfigValue("pw");

                    // Store property names drop the "Is" of flag properties, so IsProxy is
                    // compared as Proxy.
                    var expected = props.Select((p, n) => (p.Name.StartsWith("Is") ? p.Name.Substring(2) : p.Name) + "=" + (p.Name == "SmtpPass" ? "pw" : values[n]))
                        .Concat(new[] { "LogLevel=error", "NotifyLevel=info" }).OrderBy(x => x);
                    var saved = Store(mode, target);
                    // Every IOptionConfig property is read back from a fresh store and compared,
                    // sorted, with the expected pairs.
                    Assert.Equal(expected, typeof(IOptionConfig).GetProperties().Select(p => p.Name + "=" + p.GetValue(saved)).OrderBy(x => x));
                }
            }
            finally
            {
                // Both the registry key and the folder are removed whichever mode ran.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + app, false);
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("Cid=", "Cid: 指定された契約主コードを入力してください")]
        [InlineData("Timeout=１２", "Timeout: 半角整数で入力してください")]
        [InlineData("Timeout=1.5", "Timeout: 半角整数で入力してください")]
        [InlineData("Log=a<b", "Log: フォルダのパスとして使用できない文字が含まれています")]
        public void ChecksAFieldAndBlocksSavingUntilFixed(string setting, string error)
        {
            using var vm = new OptionSettingViewModel();
            // The valid baseline has no errors and allows saving.
            Set(vm, "Cid=1234", "Timeout=5000", @"Log=C:\MngnTime\Log");
            Assert.Empty(Errors(vm));
            Assert.True(vm.ExecuteCommand.CanExecute());

            Set(vm, setting);
            Assert.Equal(new[] { error }, Errors(vm));
            Assert.False(vm.ExecuteCommand.CanExecute());

            // Restoring the valid values clears the error and enables saving again.
            Set(vm, "Cid=1234", "Timeout=5000", @"Log=C:\MngnTime\Log");
            Assert.Empty(Errors(vm));
            Assert.True(vm.ExecuteCommand.CanExecute());
        }

        [Theory]
        [InlineData("IsProxy=true", "", "ProxyAddress=proxy.example.com:8080", "IsProxy", "ProxyAddress")]
        [InlineData("IsNotifyMail=true", "NotifyMailAddress=admin@example.com;SmtpPort=25", "SmtpServer=smtp.example.com", "IsNotifyMail", "SmtpServer")]
        [InlineData("IsSmtpAuth=true", "SmtpUser=user", "SmtpPass=pw", "IsSmtpAuth", "SmtpPass")]
        public void ChecksRelatedFieldsAndBlocksSavingUntilFixed(string flag, string others, string missing, params string[] errorNames)
        {
            using var vm = new OptionSettingViewModel();
            Set(vm, "Cid=1234");
            // others may be empty, and RemoveEmptyEntries then yields no settings at all.
            Set(vm, others.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            Set(vm, flag);
            // Only the property names before the colon are compared, not the messages.
            Assert.Equal(errorNames, Errors(vm).Select(e => e.Split(':')[0]));
            Assert.False(vm.ExecuteCommand.CanExecute());

            Set(vm, missing);
            Assert.Empty(Errors(vm));
            Assert.True(vm.ExecuteCommand.CanExecute());
        }
    }
}
