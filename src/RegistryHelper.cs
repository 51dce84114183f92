using System;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;

namespace Obrotro.Cds.CdsController
{
    /// <summary>
    /// This class provides infrastructure that is required for
    /// accessing the registry key for items which can be
    /// accessed by all the controller services irrespective of
    /// the data store the controller services are communicating.
    /// </summary>
    internal static class RegistryHelper
    {
        #region Private methods

        /// <summary>
        /// A registry key name may be prefixed with its 
        /// root such as "HKEY_LOCAL_MACHINE\". If it is,
        /// this method removes the root prefix and opens
        /// the as specified. Otherwise, it opens HKLM subkey.
        /// 
        /// We recognize only few roots. We cannot use the 
        /// Registry.OpenSubKey method because it doesn't
        /// have options to open writable key.
        /// </summary>
        /// <exception cref="System.Security.SecurityException">The user does not have
        /// the necessary registry rights.</exception>
        /// <returns>If the method succeeds, the RegistryKey that 
        /// represents the requested key; otherwise null.</returns>
        private static RegistryKey OpenRegistryKey(string keyName, bool writable)
        {
            RegistryKey rootKey = Registry.LocalMachine;

            // Only a leading HKEY_LOCAL_MACHINE segment is stripped; any other prefix stays in
            // keyName and is looked up as a path below HKLM.
            var rootAndRest = keyName.Split(new[] { '\\' }, 2);
            if (rootAndRest.Length == 2 &&
                rootAndRest[0].Equals(Registry.LocalMachine.Name, StringComparison.OrdinalIgnoreCase))
            {
                rootKey = Registry.LocalMachine;
                keyName = rootAndRest[1];
            }

            return rootKey.OpenSubKey(keyName, writable);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Wrapper for Registry.SetValue so any exception thrown
        /// while accessing the registry doesn't cause us to fail
        /// in strange ways.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        public static void RegistrySetValue(string keyName, string valueName, object value)
        {
            RegistrySetValue(keyName, valueName, value, RegistryValueKind.Unknown);
        }

        /// <summary>
        /// Wrapper for Registry.SetValue so any exception thrown
        /// while accessing the registry doesn't cause us to fail
        /// in strange ways.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="value"></param>
        /// <param name="kind"></param>
        public static void RegistrySetValue(string keyName, string valueName, object value,
            RegistryValueKind kind)
        {
            try
            {
                // Mono's registry rejects RegistryValueKind.Unknown instead of inferring the kind
                // from the value, so that kind goes through the overload that infers it.
                if (kind == RegistryValueKind.Unknown)
                {
                    Registry.SetValue(keyName, valueName, value);
                }
                else
                {
                    Registry.SetValue(keyName, valueName, value, kind);
                }
            }
            catch (Exception e)
            {
                // A failed write is only reported on stderr, so callers cannot tell that the value
                // was not stored.
                Console.Error.WriteLine(
                    String.Format(CultureInfo.InvariantCulture, Strings.PIPCRegValueAccessFailed, keyName, valueName,
                        e.Message));
            }
        }

        /// <summary>
        /// Wrapper for Registry.GetValue so any exception thrown
        /// while accessing the registry doesn't cause us to fail
        /// in strange ways.
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="valueName"></param>
        /// <param name="defaultValue"></param>
        public static object RegistryGetValue(string keyName, string valueName, object defaultValue = null)
        {
            try
            {
                return Registry.GetValue(keyName, valueName, defaultValue);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(
                    String.Format(CultureInfo.InvariantCulture, Strings.PIPCRegValueAccessFailed, keyName, valueName,
                        e.Message));
                // Failures return the caller's default, the same as a missing value, so the two
                // cases cannot be told apart.
                return defaultValue;
            }
        }

        /// <summary>
        /// Delete all values and subkeys in the specified key.
        /// If that key doesn't exist, this method rather quietly fails.
        /// </summary>
        /// <param name="keyName">The name of the registry key to be
        /// deleted. It can't be null or an empty string.</param>
        /// <exception cref="ArgumentException">The registry parent key couldn't be
        /// retrieved.</exception>
        public static void RegistryDeleteKeyTree(string keyName)
        {
            string subKey;
            string parentName = SplitParentAndSubKey(keyName, out subKey);
            if (parentName == null)
            {
                // This throws before the try block, so a name without a backslash raises an
                // exception, while all registry failures after it are only written to stderr.
                throw new ArgumentException("Invalid key name", "keyName");
            }

            try
            {
                using (RegistryKey key = OpenRegistryKey(parentName, true))
                {
                    if (key != null)
                    {
                        key.DeleteSubKeyTree(subKey);
                    }
                }
            }
            catch (Exception e)
            {
                var errorString = string.Format(CultureInfo.InvariantCulture, Strings.PIPCRegValueAccessFailed, keyName, "", e.Message);
                Console.Error.WriteLine(errorString);
            }
        }

        /// <summary>
        /// Delete the empty keys, if any, below the specified keyName.
        /// The deletion stops as soon as a non-empty key is encountered.
        /// </summary>
        /// <param name="keyName">The name of the key. It can't be
        /// null or an empty string.</param>
        /// <param name="deleteEmptyParents">When this parameter is true,
        /// delete empty parent keys below the registry hive.</param>
        public static void RegistryDeleteKeyIfEmpty(string keyName, bool deleteEmptyParents)
        {
            string subKey = "";
            try
            {
                do
                {
                    // Open the key and see if it's empty
                    using (RegistryKey key = OpenRegistryKey(keyName, false))
                    {
                        // A key that cannot be opened is treated as empty, so the walk still moves
                        // on to its parent.
                        if (key != null)
                        {
                            if (key.ValueCount > 0 || key.SubKeyCount > 0)
                            {
                                // The key has content; we're done.
                                break;
                            }
                        }
                    }
                    // A name with no backslash yields null, so a top-level key under the hive is
                    // never deleted and the loop stops there.
                    keyName = SplitParentAndSubKey(keyName, out subKey);
                    if (keyName == null)
                    {
                        break;
                    }

                    // Key was empty, so we can delete it
                    using (RegistryKey key = OpenRegistryKey(keyName, true))
                    {
                        if (key != null)
                        {
                            // The false argument keeps a key that has already vanished from
                            // raising an exception.
                            key.DeleteSubKey(subKey, false);
                        }
                    }
                }
                while (deleteEmptyParents);
            }
            catch (Exception e)
            {
                // At this point keyName may already be a parent of the original key, so the
                // message names the level where the failure happened.
                var errorString = string.Format(CultureInfo.InvariantCulture, Strings.PIPCRegValueAccessFailed, keyName, subKey, e.Message);
                Console.Error.WriteLine(errorString);
            }
        }

        /// <summary>
        /// Splits the specified key in to its parent and subKey.
        /// Ex: if the Key is Software\Key1\SubKey2.
        /// The Return value is Software\Key1 and subKey value is SubKey2
        /// </summary>
        /// <param name="key">Key name including the parent</param>
        /// <param name="subKey">SubKey of this specified key</param>
        /// <returns>subKey of key is stored in this variable</returns>
        private static string SplitParentAndSubKey(string key, out string subKey)
        {
            // With no backslash, the whole name is returned as subKey together with a null parent;
            // callers treat that null as a key they cannot split.
            int index = key.LastIndexOf('\\');
            if (index < 0)
            {
                subKey = key;
                return null;
            }

            subKey = key.Substring(index + 1);
            return key.Remove(index);
        }

        /// <summary>
        /// Writes the licensing grace period start timestamp and its CRC-32 value
        /// below each licensing registry root.
        /// </summary>
        /// <param name="upgrade">When true, existing values are overwritten.</param>
        public static void SetLicensingOOBGPStartTime(bool upgrade)
        {
            // DAaS Licensing grace period piggybacks on the clock-protection functionality.
            // Therefore we write a clock-protection timestamp and associated CRC-32 value
            // below the DaaS registry root if they are not already present or upgrade is specified.
            // We don't care about dates before 1601, so we use Windows FILETIME format
            // to store values.
            ulong nowUtcValue = (ulong)DateTimeOffset.Now.ToFileTime();

            // Compute CRC-32
            if (CrcTable == null)
            {
                // Built once and cached in a static field; the check and assignment are not
                // synchronized, so concurrent first calls may each build the table, which yields
                // identical contents. Each entry is the MSB-first CRC-32 of one byte: shift left
                // eight times, XORing Poly32 whenever the top bit falls out.
                CrcTable = Enumerable.Range(0, 256).ToArray().Cast<uint>()
                    .Select(i => Enumerable.Range(0, 8).Aggregate(i << 24,
                        (current, idx) => (current & 0x80000000) != 0 ? (current << 1) ^ Poly32 : current << 1))
                    .ToArray();
            }

            var nowUtcBytes = BitConverter.GetBytes(nowUtcValue);
            // Bytes are fed little-endian as BitConverter produces them, starting from CrcSeed
            // rather than the usual all-ones value, so a standard CRC-32 routine will not
            // reproduce this result.
            uint crc = nowUtcBytes.Aggregate(CrcSeed, (current, b) => (current << 8) ^ CrcTable[((current >> 24) ^ b)]);
            crc = ~crc;
            // The CRC is taken over the unmasked time, and only the stored timestamp has its low
            // 32 bits flipped; anything that checks the pair must undo the mask before recomputing
            // the CRC.
            nowUtcValue ^= CrcMask;

            foreach (string licensingKey in ConfigHelper.LicensingRegistryRoots)
            {
                if (!upgrade)
                {
                    var existingTimestampValue = RegistryGetValue(licensingKey, OOBGPTimestamp, null);
                    var existingCrcValue = RegistryGetValue(licensingKey, OOBGPCRC, null);

                    // If either value is present, don't do anything.
                    if (existingTimestampValue != null || existingCrcValue != null)
                    {
                        continue;
                    }
                }

                // Otherwise write as normal
                RegistrySetValue(licensingKey, OOBGPTimestamp, BitConverter.GetBytes(nowUtcValue), RegistryValueKind.Binary);
                RegistrySetValue(licensingKey, OOBGPCRC, BitConverter.GetBytes(crc), RegistryValueKind.Binary);
            }
        }

        public static void RegistryDeleteLicensingKeys()
        {
            foreach (string licensingKey in ConfigHelper.LicensingRegistryRoots)
            {
                // Deleting the tree first leaves its parents empty, so the following call can
                // climb from the removed key and delete every empty ancestor.
                RegistryDeleteKeyTree(licensingKey);
                RegistryDeleteKeyIfEmpty(licensingKey, true);
            }
        }


        #endregion

        private const uint Poly32 = 0x04c11db7;
        private const uint CrcSeed = 0x5bf3d7f2;
        private const ulong CrcMask = 0x00000000ffffffffUL;

        private const string OOBGPTimestamp = "ProdCachedValue";
        private const string OOBGPCRC = "ProdCachedResult";
        private static uint[] CrcTable;
    }
}
