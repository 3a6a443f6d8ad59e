/*
 * Packs a UTF-8 metadata string and a raw payload into one byte array, and unpacks it again. The
 * layout is four fixed header bytes, a big-endian 32-bit metadata length, the metadata, and then
 * the payload up to the end of the packet. Encode and Decode apply the same size limits, and both
 * use a UTF-8 codec that throws on malformed text, so a packet built by Encode passes Decode.
 */
using System;
using System.IO;
using System.Text;

namespace EllaRel.Transport
{
    public static class VideoPacket
    {
        public const string Mime = "application/x-connect-video";
        public const int MaxMetadata = 65536;
        public const int MaxPayload = 1500000;
        /// <summary>
        /// The 8-byte header plus both maximums: 8 + 65,536 + 1,500,000.
        /// </summary>
        public const int MaxPacket = 1565544;

        public static byte[] Encode(string metadata, byte[] payload)
        {
            // The throwing encoder rejects malformed UTF-16, such as a lone surrogate, instead of
            // replacing it.
            byte[] metadataBytes = new UTF8Encoding(false, true).GetBytes(metadata);
            // A null payload is sent as zero bytes, and the packet then ends right after the
            // metadata.
            payload = payload ?? new byte[0];
            if (metadataBytes.Length < 2 || metadataBytes.Length > MaxMetadata || payload.Length > MaxPayload)
            {
                throw new IOException("Video packet too large");
            }
            byte[] packet = new byte[8 + metadataBytes.Length + payload.Length];
            packet[0] = 82;
            packet[1] = 72;
            packet[2] = 86;
            packet[3] = 49;
            packet[4] = (byte)(metadataBytes.Length >> 24);
            packet[5] = (byte)(metadataBytes.Length >> 16);
            packet[6] = (byte)(metadataBytes.Length >> 8);
            packet[7] = (byte)metadataBytes.Length;
            Buffer.BlockCopy(metadataBytes, 0, packet, 8, metadataBytes.Length);
            Buffer.BlockCopy(payload, 0, packet, 8 + metadataBytes.Length, payload.Length);
            return packet;
        }

        public static string Decode(byte[] packet, out byte[] payload)
        {
            // A null packet gets the same IOException as a malformed one. Ten bytes is the header
            // plus the 2-byte metadata minimum.
            if (packet == null || packet.Length < 10 || packet.Length > MaxPacket || packet[0] != 82 || packet[1] != 72 || packet[2] != 86 || packet[3] != 49)
            {
                throw new IOException("Invalid video packet");
            }
            long metadataLength = (long)packet[4] << 24 | (long)packet[5] << 16 | (long)packet[6] << 8 | packet[7];
            // The length is widened to long so a corrupt header cannot overflow the subtractions.
            // It must leave room inside the packet, and whatever follows it must fit within
            // MaxPayload.
            if (metadataLength < 2L || metadataLength > MaxMetadata || metadataLength > packet.Length - 8 || packet.Length - 8 - metadataLength > MaxPayload)
            {
                throw new IOException("Invalid video packet length");
            }
            int length = (int)metadataLength;
            string metadata = new UTF8Encoding(false, true).GetString(packet, 8, length);
            // The payload is everything after the metadata and may be empty. No check is made on
            // its content.
            payload = new byte[packet.Length - 8 - length];
            Buffer.BlockCopy(packet, 8 + length, payload, 0, payload.Length);
            return metadata;
        }
    }
}
