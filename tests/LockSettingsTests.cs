/*
 * Tests the program's proxy lock by invoking its private LockSettings through reflection and then
 * reading the policy subkey directly from the current-user and local-machine hives. Each test
 * starts from a deleted subkey in both hives, so expectations rest only on what the test itself
 * writes. The last test sets the shared static root selector and then calls
 * ProxySettingPolicyRegistry directly.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace ProxySettingsLock.Tests
{
    /// <summary>
    /// Runs the program's registry work against the real registry (Mono's emulation off Windows).
    /// One class, so nothing runs in parallel with the shared ProxySettingPolicyRegistry.rootSelector.
    /// </summary>
    public class LockSettingsTests
    {
        /// <summary>
        /// Value names that a lock is expected to set to DWORD 1 in each hive.
        /// </summary>
        static readonly string[] values = { "Proxy", "Autoconfig", "Connection Settings", "Connwiz Admin Lock" };
        static readonly RegistryKey[] hives = { Registry.CurrentUser, Registry.LocalMachine };

        /// <summary>
        /// xUnit builds a new instance for each test, so this cleanup runs before every fact.
        /// </summary>
        public LockSettingsTests()
        {
            foreach (var hive in hives)
            {
                // Passing false makes the delete a no-op when the subkey is already absent, as on
                // a first run.
                hive.DeleteSubKeyTree(ProxySettingPolicyRegistry.subKey, false);
            }
        }

        /// <summary>
        /// Parameter true unlocks and false locks.
        /// </summary>
        static void LockSettings(bool unlock)
        {
            // Private in Program; Main reaches it once the user confirms.
            typeof(Program).GetMethod("LockSettings", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { unlock });
        }

        static RegistryKey OpenPolicyKey(RegistryKey hive, bool writable = false)
        {
            return hive.OpenSubKey(ProxySettingPolicyRegistry.subKey, writable);
        }

        [Fact]
        public void LockWritesEveryValueAsDwordOneInBothHives()
        {
            LockSettings(false);

            foreach (var hive in hives)
            {
                using (var key = OpenPolicyKey(hive))
                {
                    Assert.NotNull(key);
                    foreach (var name in values)
                    {
                        Assert.Equal(1, key.GetValue(name));
                        Assert.Equal(RegistryValueKind.DWord, key.GetValueKind(name));
                    }
                }
            }
        }

        [Fact]
        public void UnlockRemovesEveryValueFromBothHives()
        {
            LockSettings(false);
            LockSettings(true);

            foreach (var hive in hives)
            {
                using (var key = OpenPolicyKey(hive))
                {
                    // The subkey is expected to survive the unlock with no values left; a null key
                    // here would throw rather than pass.
                    Assert.Empty(key.GetValueNames());
                }
            }
        }

        [Fact]
        public void LockRaisesZeroAndKeepsOtherValuesAndUnlockKeepsZero()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProxySettingPolicyRegistry.subKey))
            {
                key.SetValue("Proxy", 0, RegistryValueKind.DWord);
                key.SetValue("Autoconfig", 2, RegistryValueKind.DWord);
            }
            // Expected outcome: Proxy goes from 0 to 1, while Autoconfig keeps its existing 2.
            LockSettings(false);
            using (var key = OpenPolicyKey(Registry.CurrentUser, true))
            {
                Assert.Equal(1, key.GetValue("Proxy"));
                Assert.Equal(2, key.GetValue("Autoconfig"));
                key.SetValue("Proxy", 0, RegistryValueKind.DWord);
            }

            // After Proxy is reset to 0, the unlock is expected to remove Autoconfig (2) but keep
            // Proxy at 0.
            LockSettings(true);
            using (var key = OpenPolicyKey(Registry.CurrentUser))
            {
                Assert.Equal(new[] { "Proxy" }, key.GetValueNames());
                Assert.Equal(0, key.GetValue("Proxy"));
            }
        }

        [Fact]
        public void MissingKeyReadsAsAbsentAndRemoveDoesNotThrow()
        {
            // The selector is static and stays set after this test.
            ProxySettingPolicyRegistry.rootSelector = RegistryRoot.HKLM;

            Assert.False(ProxySettingPolicyRegistry.Exists("Proxy"));
            Assert.Null(ProxySettingPolicyRegistry.Get("Proxy"));
            ProxySettingPolicyRegistry.Remove("Proxy");
            // Checks that Exists, Get and Remove left the missing subkey uncreated.
            Assert.Null(OpenPolicyKey(Registry.LocalMachine));
        }
    }
}
