/*
 * Writes per-profile settings and an add-in entry under the current user's Outlook 16.0 registry
 * keys, and lists the existing profile names. Both writers report failure as false and log
 * exceptions to the console instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace BelveRa;

public static class RegistryHelper
{
    public static bool WriteSettings(string profile, byte[] settings, bool alwaysEncryptMails, bool alwaysSignMails)
    {
        try
        {
            byte flags = 0x00;
            if (alwaysEncryptMails)
            {
                flags |= 0x01;
            }

            if (alwaysSignMails)
            {
                flags |= 0x02;
            }

            // The flags sit in the low byte of a four-byte value: bit 0 means always encrypt and
            // bit 1 means always sign, so both set gives 03 00 00 00.
            byte[] flagsData = [flags, 0x00, 0x00, 0x00];

            using RegistryKey? settingsKey = Registry.CurrentUser.CreateSubKey($"Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles\\{profile}\\c02ebc5353d9cd11975200aa004ae40e", true);
            // CreateSubKey creates missing keys along the path, so a profile name without an
            // existing settings key still gets one.
            if (settingsKey == null)
            {
                return false;
            }

            // Byte arrays are stored as binary registry values.
            settingsKey.SetValue("11020355", settings);
            settingsKey.SetValue("00030354", flagsData);
            return true;
        }
        catch (Exception error)
        {
            Console.WriteLine(error.Message);
            return false;
        }
    }

    public static bool AddResiliency()
    {
        try
        {
            using RegistryKey? addinListKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Resiliency\\DoNotDisableAddinList", true);
            // OpenSubKey does not create the key; if the list key is absent, nothing is written
            // and false is returned.
            if (addinListKey == null)
            {
                return false;
            }

            addinListKey.SetValue("MeltaDor", 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception error)
        {
            Console.WriteLine(error.Message);
            return false;
        }
    }

    public static string[] OutlookProfiles()
    {
        using RegistryKey? profilesKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\16.0\\Outlook\\Profiles");
        if (profilesKey == null)
        {
            Console.WriteLine("Outlook profiles not found in registry");
            return [];
        }

        // Each subkey name under Profiles is one profile name, in the order the registry returns
        // them.
        return profilesKey.GetSubKeyNames();
    }
}
