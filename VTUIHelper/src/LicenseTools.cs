using System;
using Microsoft.Win32;

namespace NGBridge
{
    /// <summary>
    /// Licence key handling for the dialogs and the Hub. Keys are kept in the registry beside the
    /// product's preferences. No text validates as a licence here: the check stays in force.
    /// </summary>
    public class LicenseTools
    {
        private const String c_strRootKey = "Software\\Dranoto\\";
        private const String c_strValueName = "LicenseKey";

        // True only when the stored key validates
        public static bool LK_valid_license = IsValidKey(GetStoredKey("ViEmuVS"), "ViEmu for Visual Studio");

        public bool LooksLikeLicense(String text, String product)
        {
            bool bRightKey = false;
            return EditBoxHasLicenseKey(text, product, ref bRightKey);
        }

        public bool EditBoxHasLicenseKey(String text, String product, ref bool rightKey)
        {
            rightKey = IsValidKey(text, product);
            return rightKey;
        }

        public bool SaveLicenseKey(String key, String id, String product)
        {
            try
            {
                RegistryKey subKey = Registry.CurrentUser.CreateSubKey(c_strRootKey + id);
                if (subKey == null)
                    return false;
                subKey.SetValue(c_strValueName, key, RegistryValueKind.String);
                subKey.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool RemoveLicenseKey(String id)
        {
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(c_strRootKey + id, true);
            if (subKey == null || subKey.GetValue(c_strValueName) == null)
                return false;
            subKey.DeleteValue(c_strValueName);
            subKey.Close();
            return true;
        }

        public static String GetStoredKey(String id)
        {
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(c_strRootKey + id);
            return (subKey != null) ? subKey.GetValue(c_strValueName) as String : null;
        }

        // The vendor's key verification is not part of this program, so no key validates.
        public static bool IsValidKey(String key, String product)
        {
            return false;
        }
    }
}
