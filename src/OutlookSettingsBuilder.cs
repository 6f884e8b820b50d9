/*
 * Builds a binary settings blob as a run of entries. Each entry is a two-byte tag, a length byte
 * followed by 0x00, and data. The entries hold the settings name in UTF-16 and in ASCII, the
 * certificate hashes and a fixed byte table. A 20-byte header carrying the entries' total length
 * is then put in front, and the result is padded with zeros to a multiple of 16 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BelveRa;

public static class OutlookSettingsBuilder
{
    public static byte[] BuildSettings(string settingsName, X509Certificate2 signingCertificate, X509Certificate2 encryptionCertificate)
    {
        byte[]? signingCertificateHash = null;
        byte[]? encryptionCertificateHash = null;
        // A null certificate drops its hash entry entirely, so the blob holds zero, one or two
        // hash entries.
        if (signingCertificate != null)
        {
            signingCertificateHash = signingCertificate.GetCertHash();
        }
        if (encryptionCertificate != null)
        {
            encryptionCertificateHash = encryptionCertificate.GetCertHash();
        }

        var settingsNameBytes = Encoding.Unicode.GetBytes(settingsName);
        var settingsNameAsciiBytes = Encoding.ASCII.GetBytes(settingsName);

        // Payload description structure
        List<byte> payload =
            [
                0x01, 0x00, 0x08, 0x00, 0x01, 0x00, 0x00, 0x00, 0x06, 0x00, 0x08, 0x00, 0x01, 0x00, 0x00, 0x00, 0x20, 0x00, 0x08, 0x00, 0x07, 0x00, 0x00, 0x00
            ];

        payload.Add(0x51);
        payload.Add(0x00);
        // The length counts the whole entry. For "meltador" it is 4 header bytes + 16 UTF-16 bytes
        // + 2 terminating zero bytes = 22. The cast keeps only the low byte of the sum.
        payload.Add((byte)(settingsNameBytes.Length + 6));
        payload.Add(0x00);
        payload.AddRange(settingsNameBytes);
        payload.Add(0x00);
        payload.Add(0x00);

        payload.Add(0x0B);
        payload.Add(0x00);
        // Same layout with a single terminator: for "meltador", 4 + 8 + 1 = 13.
        payload.Add((byte)(settingsNameAsciiBytes.Length + 5));
        payload.Add(0x00);
        payload.AddRange(settingsNameAsciiBytes);
        payload.Add(0x00);

        if (signingCertificateHash != null)
        {
            payload.Add(0x09);
            payload.Add(0x00);
            // 0x18 is 24: four header bytes plus the 20-byte SHA-1 hash returned by GetCertHash.
            payload.Add(0x18);
            payload.Add(0x00);
            payload.AddRange(signingCertificateHash);
        }

        if (encryptionCertificateHash != null)
        {
            payload.Add(0x22);
            payload.Add(0x00);
            payload.Add(0x18);
            payload.Add(0x00);
            payload.AddRange(encryptionCertificateHash);
        }

        payload.Add(0x02);
        payload.Add(0x00);
        // 0x60 is 96: four header bytes plus the 92 fixed bytes that follow.
        payload.Add(0x60);
        payload.Add(0x00);
        payload.AddRange([0x30, 0x5a, 0x30, 0x0b, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01,
                        0x65, 0x03, 0x04, 0x01, 0x2a, 0x30, 0x0b, 0x06, 0x09, 0x60,
                        0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x01, 0x16, 0x30, 0x0a,
                        0x06, 0x08, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x03, 0x07,
                        0x30, 0x0b, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03,
                        0x04, 0x01, 0x02, 0x30, 0x0b, 0x06, 0x09, 0x60, 0x86, 0x48,
                        0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x30, 0x0b, 0x06, 0x09,
                        0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x30,
                        0x0b, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04,
                        0x02, 0x02]);

        // Payload generation
        List<byte> header =
            [
                0x01, 0x00, 0x00, 0x00
            ];
        // The count is taken before the header is inserted, so it covers only the entries.
        // BitConverter writes in machine byte order, which is little-endian on Windows.
        header.AddRange(BitConverter.GetBytes((long)payload.Count));
        // 20 equals the header's own size: 4 + 8 + 8 bytes.
        header.AddRange(BitConverter.GetBytes(20L));
        payload.InsertRange(0, header);

        // Pad to 16 byte alignment
        int padding = 16 - payload.Count % 16;
        // For example, 300 bytes gives 300 % 16 = 12, so 4 zero bytes are added for 304 in total.
        if (padding > 0)
        {
            payload.AddRange(Enumerable.Repeat<byte>(0, padding));
        }

        return [.. payload];
    }
}
