/*
 * Builds and parses a binary container holding a UTF-8 metadata string and an optional image
 * frame. Its layout is four fixed header bytes, a 4-byte big-endian metadata length, the metadata,
 * and then the frame bytes up to the end of the packet. Read pulls a whole stream into memory
 * under the same packet ceiling. Decode then checks the header, the lengths, the UTF-8 text and
 * the frame's JPEG markers before it returns the metadata and a copy of the frame.
 */
using System;
using System.IO;
using System.Text;

namespace EllaRel.Transport
{
    public static class FramePacket
    {
        public const string Mime = "application/x-ellarel-frame";
        public const int MaxMetadata = 1000000;
        public const int MaxFrame = 1500000;
        /// <summary>
        /// The 8-byte header plus both maximums: 8 + 1,000,000 + 1,500,000.
        /// </summary>
        public const int MaxPacket = 2500008;

        public static byte[] Encode(string metadata, byte[] frame)
        {
            byte[] metadataBytes = Encoding.UTF8.GetBytes(metadata);
            int frameLength = frame == null ? 0 : frame.Length;
            // A null frame counts as empty. Metadata must be 2 to MaxMetadata bytes, and the frame
            // is not checked here, yet Decode rejects any non-empty frame without the JPEG
            // markers.
            if (metadataBytes.Length < 2 || metadataBytes.Length > MaxMetadata || frameLength > MaxFrame)
            {
                throw new InvalidDataException("Frame packet too large");
            }
            byte[] packet = new byte[8 + metadataBytes.Length + frameLength];
            packet[0] = 82;
            packet[1] = 72;
            packet[2] = 74;
            packet[3] = 49;
            int length = metadataBytes.Length;
            // Writes the length big-endian, from byte 7 down to byte 4; for example, 300 becomes
            // 0, 0, 1, 44.
            for (int index = 7; index >= 4; index--)
            {
                packet[index] = (byte)length;
                length >>= 8;
            }
            Buffer.BlockCopy(metadataBytes, 0, packet, 8, metadataBytes.Length);
            if (frame != null && frameLength > 0)
            {
                Buffer.BlockCopy(frame, 0, packet, 8 + metadataBytes.Length, frameLength);
            }
            return packet;
        }

        public static string Decode(byte[] packet, out byte[] frame)
        {
            // This empty array is what a packet with no frame bytes returns.
            frame = new byte[0];
            // Ten bytes is the smallest valid packet: the 8-byte header plus the 2-byte minimum of
            // metadata.
            if (packet.Length < 10 || packet.Length > MaxPacket || packet[0] != 82 || packet[1] != 72 || packet[2] != 74 || packet[3] != 49)
            {
                throw new InvalidDataException("Invalid frame packet");
            }
            uint metadataLength = (uint)packet[4] << 24 | (uint)packet[5] << 16 | (uint)packet[6] << 8 | packet[7];
            // A corrupt header can give a length up to about 4 billion, so these comparisons use
            // long arithmetic and the int casts below run only after the checks pass.
            if (metadataLength < 2u || metadataLength > MaxMetadata || 8L + metadataLength > packet.Length || packet.Length - 8L - metadataLength > MaxFrame)
            {
                throw new InvalidDataException("Invalid frame packet length");
            }
            int frameStart = 8 + (int)metadataLength;
            int frameLength = packet.Length - frameStart;
            if (frameLength > 0)
            {
                // A frame must start with the two bytes that begin a JPEG image and end with the
                // two that close one. For example, with 20 bytes and metadata length 10, the frame
                // is 2 bytes and is rejected.
                if (frameLength < 4 || packet[frameStart] != 255 || packet[frameStart + 1] != 216 || packet[packet.Length - 2] != 255 || packet[packet.Length - 1] != 217)
                {
                    throw new InvalidDataException("Invalid JPEG frame");
                }
                frame = new byte[frameLength];
                Buffer.BlockCopy(packet, frameStart, frame, 0, frameLength);
            }
            // This decoder throws on invalid UTF-8 rather than putting replacement characters in
            // place.
            return new UTF8Encoding(false, true).GetString(packet, 8, (int)metadataLength);
        }

        public static byte[] Read(Stream input)
        {
            using (MemoryStream output = new MemoryStream())
            {
                byte[] buffer = new byte[16384];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The check runs before each write, so the buffer never grows past MaxPacket.
                    // The input stream is left open and the bytes are not validated until Decode.
                    if (output.Length + read > MaxPacket)
                    {
                        throw new InvalidDataException("Frame packet too large");
                    }
                    output.Write(buffer, 0, read);
                }
                return output.ToArray();
            }
        }
    }
}
