/*
 * Checks RegistryHelper against folders under HOME: profile names come back sorted, settings bytes
 * and a flag DWORD are written per profile, and the add-in entry is written only when its parent
 * key exists.
 */
using System.IO;
using Xunit;

namespace BelveRa.Tests;

public class RegistryHelperTests
{
    [Fact]
    public void ReadsProfilesAndWritesSettingsFlagsAndResiliency()
    {
        TestHome.Reset(false, "Privat", "Arbejde");
        // The profiles were created as Privat, Arbejde and come back sorted.
        Assert.Equal(["Arbejde", "Privat"], RegistryHelper.OutlookProfiles());

        var settingsKey = Path.Join(TestHome.OutlookKey, "Profiles/Privat/c02ebc5353d9cd11975200aa004ae40e");
        // Passing true, false stores flag 1, and false, true stores flag 2.
        Assert.True(RegistryHelper.WriteSettings("Privat", [0x01, 0x02, 0x03], true, false));
        Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, File.ReadAllBytes(Path.Join(settingsKey, "11020355")));
        Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, File.ReadAllBytes(Path.Join(settingsKey, "00030354")));
        Assert.True(RegistryHelper.WriteSettings("Privat", [0x01, 0x02, 0x03], false, true));
        Assert.Equal(new byte[] { 0x02, 0x00, 0x00, 0x00 }, File.ReadAllBytes(Path.Join(settingsKey, "00030354")));

        // Reset(false) created no Resiliency key, so this returns false.
        Assert.False(RegistryHelper.AddResiliency());
        var resiliencyKey = Directory.CreateDirectory(Path.Join(TestHome.OutlookKey, "Resiliency/DoNotDisableAddinList")).FullName;
        Assert.True(RegistryHelper.AddResiliency());
        Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, File.ReadAllBytes(Path.Join(resiliencyKey, "MeltaDor")));

        Directory.Delete(Path.Join(TestHome.OutlookKey, "Profiles"), true);
        // With no Profiles folder, the list is empty and no error is thrown.
        Assert.Empty(RegistryHelper.OutlookProfiles());
    }
}
