/*
 * Locks or unlocks the Internet Explorer control-panel proxy policy in both the current-user and
 * local-machine hives. Main reads two flags into static fields. When the process is not running as
 * administrator, it relaunches itself through the "runas" verb. It then asks for confirmation,
 * which --silent skips, and writes or removes four policy values through
 * ProxySettingPolicyRegistry. A failure in the registry pass sets exit code 1 and shows an error,
 * and Main swallows any other exception.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace ProxySettingsLock
{
    class Program
    {
        #region Variables
        /// <summary>
        /// Set by ParseArgs from --unlock-proxy-settings and read by the prompts and by
        /// LockSettings, so it must be set before any of them runs.
        /// </summary>
        static bool unlock;
        /// <summary>
        /// When true, GetConfirmation answers yes without asking and ShowDone and ShowError show
        /// nothing.
        /// </summary>
        static bool silent;
        #endregion
        #region Confirmation strings
        static string lockConfirmation => $"Are you sure you want to lock the proxy settings?\nYou will be unable to change the proxy settings after the lock!\nPress Yes to continue";
        static string unlockConfirmation => $"Are you sure you want to unlock the proxy settings?\nPress Yes to continue";
        #endregion
        #region Startup helpers
        public static bool IsAdministrator
        {
            get
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
        static void RestartWithElevatedPrivileges()
        {
            // Takes the running assembly's location as a local file path, so the relaunch starts
            // this same program.
            var executableName = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
            // The first entry is the executable itself, so it is dropped. The rest are rejoined
            // with single spaces so the elevated copy sees the same flags.
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            // Shell execute with the "runas" verb asks for elevation. If the prompt is declined,
            // Process.Start throws and the empty catch absorbs it.
            var startInfo = new ProcessStartInfo()
            {
                FileName = executableName,
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", args),
            };

            try
            {
                Process.Start(startInfo);
            }
            catch
            {
            }
            finally
            {
                // Exit runs in finally whether or not the start succeeded, so the unelevated
                // process never reaches LockOrUnlockProxySettings and only the elevated copy does
                // the work.
                Environment.Exit(0);
            }
        }
        #endregion
        static void Main(string[] args)
        {
            try
            {
                // Flags are parsed first so the mode and prompt text are known, and elevation
                // comes before any registry write because the HKLM hive is also changed.
                ParseArgs(args);

                if (!IsAdministrator)
                {
                    RestartWithElevatedPrivileges();
                }

                LockOrUnlockProxySettings();
            }
            catch
            {
            }
        }
        #region Main entry helpers
        private static void ParseArgs(string[] args)
        {
            // Arguments are matched whole and are case-sensitive. Unknown arguments are ignored,
            // and absent flags leave the defaults: lock, with prompts.
            if (args.Contains("--unlock-proxy-settings"))
            {
                unlock = true;
            }
            if (args.Contains("--silent"))
            {
                silent = true;
            }
        }
        private static bool GetConfirmation()
        {
            if (silent)
            {
                return true;
            }
            // The prompt text follows the unlock flag, and only a Yes answer lets the change
            // proceed.
            var screenResult = MessageBox.Show(unlock ? unlockConfirmation : lockConfirmation, "ProxyLock", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            return screenResult == MessageBoxResult.Yes;
        }
        private static void ShowDone()
        {
            if (silent)
            {
                return;
            }
            MessageBox.Show("Your proxy settings are now " + (unlock ? "unlocked" : "locked"), "ProxyLock", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        private static void ShowError()
        {
            if (silent)
            {
                return;
            }
            MessageBox.Show("An error occured during the " + (unlock ? "unlock" : "lock") + " process, please rerun", "ProxyLock", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        #endregion
        private static void LockOrUnlockProxySettings()
        {
            // Declining returns before any registry change and leaves the exit code at 0.
            if(!GetConfirmation())
            {
                return;
            }
            try
            {
                LockSettings(unlock);
            }
            catch
            {
                // A nonzero exit code reports the failure to callers, as --silent shows no error.
                Environment.ExitCode = 1;
                ShowError();
                return;
            }
            ShowDone();
        }

        private static void LockSettings(bool unlock = false)
        {
            // Hives are handled in this order, HKCU then HKLM. Nothing is rolled back, so an
            // exception part way leaves the values already written changed.
            var roots = new RegistryRoot[]
            {
                RegistryRoot.HKCU,
                RegistryRoot.HKLM,
            };
            var valueNames = new string[]
            {
                "Proxy",
                "Autoconfig",
                "Connection Settings",
                "Connwiz Admin Lock"
            };
            foreach(var root in roots)
            { 
                // rootSelector is shared static state read by every ProxySettingPolicyRegistry
                // call, so it has to be switched before each hive's batch.
                ProxySettingPolicyRegistry.rootSelector = root;
                foreach (var valueName in valueNames)
                {
                    var valueExists = ProxySettingPolicyRegistry.Exists(valueName);
                    if (unlock)
                    {
                        // Unlock deletes a value only when it exists and is not 0. For example,
                        // Proxy = 1 is deleted while Proxy = 0 stays in place.
                        if (valueExists && !Equals(ProxySettingPolicyRegistry.Get(valueName), 0))
                        {
                            ProxySettingPolicyRegistry.Remove(valueName);
                        }
                    }
                    else
                    {
                        // Lock writes DWORD 1 when the value is missing or 0, and keeps any other
                        // existing value such as 2. Get returns a boxed object, so Equals matches
                        // only an int 0.
                        if (!valueExists || Equals(ProxySettingPolicyRegistry.Get(valueName), 0))
                        {
                            ProxySettingPolicyRegistry.Set(valueName, 1, RegistryValueKind.DWord);
                        }
                    }
                }
            }
        }

    }
}
