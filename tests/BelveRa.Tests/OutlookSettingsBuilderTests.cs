/*
 * Parses a built settings blob to check its layout: a four-byte header, two 64-bit fields, a run
 * of tag-length records, then zero padding up to a multiple of 16 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace BelveRa.Tests;

public class OutlookSettingsBuilderTests
{
    [Fact]
    public void BuildSettingsHoldsHeaderNamesHashesAndAlgorithmsPaddedTo16Bytes()
    {
        using var signingCertificate = TestHome.MakeCertificate("Signering");
        using var encryptionCertificate = TestHome.MakeCertificate("Kryptering");

        var settings = OutlookSettingsBuilder.BuildSettings("meltador", signingCertificate, encryptionCertificate);

        Assert.Equal(new byte[] { 0x01, 0x00, 0x00, 0x00 }, settings[..4]);
        // The 64-bit value at offset 4 is the payload length counted from offset 20, which follows
        // the 4-byte header and two 8-byte fields; for example, a length of 300 ends the payload
        // at 320.
        var payloadEnd = 20 + (int)BitConverter.ToInt64(settings, 4);
        Assert.Equal(20L, BitConverter.ToInt64(settings, 12));

        // The payload is a row of records: a 16-bit tag, a 16-bit length that counts these 4 bytes, then the data.
        var records = new List<(int Tag, byte[] Data)>();
        var offset = 20;
        while (offset < payloadEnd)
        {
            var length = BitConverter.ToUInt16(settings, offset + 2);
            // Data runs from offset + 4 up to offset + length, so a record whose length is 4 holds
            // no data.
            records.Add((BitConverter.ToUInt16(settings, offset), settings[(offset + 4)..(offset + length)]));
            offset += length;
        }

        // Ending exactly on payloadEnd shows that the record lengths chain without overrunning.
        Assert.Equal(payloadEnd, offset);
        Assert.Equal([0x01, 0x06, 0x20, 0x51, 0x0B, 0x09, 0x22, 0x02], records.Select(record => record.Tag));
        Assert.Equal(Encoding.Unicode.GetBytes("meltador\0"), records[3].Data);
        Assert.Equal(Encoding.ASCII.GetBytes("meltador\0"), records[4].Data);
        Assert.Equal(signingCertificate.GetCertHash(), records[5].Data);
        Assert.Equal(encryptionCertificate.GetCertHash(), records[6].Data);
        // The second byte of the last record's data gives the size of the rest: 0x5a plus these
        // two bytes makes 92.
        Assert.Equal(new byte[] { 0x30, 0x5a }, records[7].Data[..2]);
        Assert.Equal(0x5a + 2, records[7].Data.Length);

        // Every byte after the payload is zero padding.
        Assert.Equal(0, settings.Length % 16);
        Assert.All(settings[payloadEnd..], value => Assert.Equal(0, value));
    }
}
