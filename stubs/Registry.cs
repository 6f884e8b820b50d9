// A stand-in for the Windows registry, which Linux does not have (.NET's Microsoft.Win32.Registry throws there).
// HKEY_CURRENT_USER is the folder ~/.registry/HKEY_CURRENT_USER; a key is a folder, a value a file of its raw bytes.
// src/BelveRa.csproj compiles it only when not building on Windows.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    Binary = 3,
    DWord = 4
}

public static class Registry
{
    public static RegistryKey CurrentUser
    {
        get
        {
            var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return new RegistryKey(Path.Join(userProfilePath, ".registry", "HKEY_CURRENT_USER"));
        }
    }
}

public sealed class RegistryKey : IDisposable
{
    private readonly string path;

    internal RegistryKey(string path)
    {
        this.path = path;
    }

    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var subKeyPath = this.SubKeyPath(name);
        return Directory.Exists(subKeyPath) ? new RegistryKey(subKeyPath) : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        return new RegistryKey(Directory.CreateDirectory(this.SubKeyPath(name)).FullName);
    }

    public void SetValue(string name, object value)
    {
        // Any value that is not a byte array becomes a DWord here, while the real registry stores
        // a string as a string value.
        this.SetValue(name, value, value is byte[] ? RegistryValueKind.Binary : RegistryValueKind.DWord);
    }

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        var data = valueKind == RegistryValueKind.DWord ? BitConverter.GetBytes(Convert.ToInt32(value)) : (byte[])value;
        File.WriteAllBytes(Path.Join(this.path, name), data);
    }

    public string[] GetSubKeyNames()
    {
        return Directory.GetDirectories(this.path).Select(Path.GetFileName).Order().ToArray()!;
    }

    public void Dispose()
    {
    }

    private string SubKeyPath(string name)
    {
        return Path.Join(this.path, name.Replace('\\', '/'));
    }
}
