/*
 * Derives a fixed GUID from a namespace GUID and a name. The namespace bytes are put into network
 * order and the name's UTF-8 bytes are appended. The SHA-1 hash of the whole is cut to 16 bytes,
 * stamped with the version and variant bits, and turned back into Guid byte order. The same
 * namespace and name always give the same GUID.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Infrastructure.Data.SQLCLR
{
    /// <summary>
    /// RFC 4122 name-based GUIDs (version 5, SHA-1).
    /// </summary>
    public static class GuidUtility
    {
        public static readonly Guid IsoOidNamespace = new Guid("6ba7b812-9dad-11d1-80b4-00c04fd430c8");

        public static Guid Create(Guid namespaceId, string name)
        {
            var namespaceBytes = namespaceId.ToByteArray();
            SwapByteOrder(namespaceBytes);

            var nameBytes = Encoding.UTF8.GetBytes(name);
            var data = new byte[namespaceBytes.Length + nameBytes.Length];
            Array.Copy(namespaceBytes, data, namespaceBytes.Length);
            Array.Copy(nameBytes, 0, data, namespaceBytes.Length, nameBytes.Length);

            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(data);
            }

            var guidBytes = new byte[16];
            Array.Copy(hash, guidBytes, 16);
            guidBytes[6] = (byte)((guidBytes[6] & 0x0F) | 0x50); // version 5
            guidBytes[8] = (byte)((guidBytes[8] & 0x3F) | 0x80); // RFC 4122 variant
            // Swapping back undoes the network order, so the Guid constructor, which reads the
            // first three fields little-endian, shows the RFC byte sequence.
            SwapByteOrder(guidBytes);

            return new Guid(guidBytes);
        }

        // Guid.ToByteArray keeps its first three fields little-endian; RFC 4122 wants network order.
        private static void SwapByteOrder(byte[] guid)
        {
            Array.Reverse(guid, 0, 4);
            Array.Reverse(guid, 4, 2);
            Array.Reverse(guid, 6, 2);
        }
    }
}
