/*
 * Covers the binary transport. FramePacket and VideoPacket frame JSON metadata together with a
 * JPEG or video payload. ConnectionRecovery times retries and sorts failures into transient and
 * final ones. Packet tests encode a valid packet, corrupt single bytes and expect each copy to be
 * refused. The recovery test waits in real time, about twenty seconds in all.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EllaRel.Transport;
using Xunit;

namespace Connect.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// A JPEG-shaped payload: the FF D8 start marker, three filler bytes, and the FF D9 end
        /// marker.
        /// </summary>
        private static readonly byte[] Jpeg = { 255, 216, 1, 2, 3, 255, 217 };

        [Fact]
        public void FramePacketRoundTripsMetadataAndJpeg()
        {
            // Encode, then Read from a stream, returns the whole packet, which Decode splits back
            // into metadata text and image bytes.
            byte[] packet = FramePacket.Read(new MemoryStream(FramePacket.Encode("{\"state\":\"active\"}", Jpeg)));
            Assert.Equal("{\"state\":\"active\"}", FramePacket.Decode(packet, out byte[] frame));
            Assert.Equal(Jpeg, frame);
            // A null image is encoded as an empty frame.
            FramePacket.Decode(FramePacket.Encode("{}", null), out frame);
            Assert.Empty(frame);
        }

        [Fact]
        public void FramePacketRejectsEachMalformedPacket()
        {
            byte[] good = FramePacket.Encode("{}", Jpeg);
            // Copies of a good packet, each with one byte changed: a magic byte, byte 7 raised or
            // lowered so the lengths no longer fit, and the last byte, which removes the JPEG end
            // marker.
            byte[] magic = (byte[])good.Clone(); magic[3] = 50;
            byte[] tooLong = (byte[])good.Clone(); tooLong[7] = 200;
            byte[] tooShort = (byte[])good.Clone(); tooShort[7] = 1;
            byte[] notJpeg = (byte[])good.Clone(); notJpeg[good.Length - 1] = 0;
            // A payload that begins like JPEG but is too short to end with the marker is also
            // refused.
            byte[] stub = FramePacket.Encode("{}", new byte[] { 255, 216, 255 });
            foreach (byte[] bad in new[] { new byte[9], magic, tooLong, tooShort, notJpeg, stub })
                Assert.Throws<InvalidDataException>(() => FramePacket.Decode(bad, out _));
            // Encode refuses the metadata text x and a frame over MaxFrame; Read refuses a stream
            // longer than MaxPacket.
            Assert.Throws<InvalidDataException>(() => FramePacket.Encode("x", null));
            Assert.Throws<InvalidDataException>(() => FramePacket.Encode("{}", new byte[FramePacket.MaxFrame + 1]));
            Assert.Throws<InvalidDataException>(() => FramePacket.Read(new MemoryStream(new byte[FramePacket.MaxPacket + 1])));
        }

        [Fact]
        public void VideoPacketRoundTripsAndRejectsMalformedPackets()
        {
            byte[] packet = VideoPacket.Encode("{\"sequence\":4}", new byte[] { 0, 0, 1, 9 });
            Assert.Equal("{\"sequence\":4}", VideoPacket.Decode(packet, out byte[] payload));
            Assert.Equal(new byte[] { 0, 0, 1, 9 }, payload);
            byte[] magic = (byte[])packet.Clone(); magic[2] = 74;
            byte[] tooLong = (byte[])packet.Clone(); tooLong[6] = 1;
            // For "{}" the metadata starts at offset 8, so 0xC3 0x28 replaces it with bytes that
            // are not valid UTF-8. That failure surfaces as an ArgumentException subtype, not an
            // IOException.
            byte[] badText = VideoPacket.Encode("{}", null); badText[8] = 0xC3; badText[9] = 0x28;
            foreach (byte[] bad in new[] { null, new byte[9], magic, tooLong })
                Assert.Throws<IOException>(() => VideoPacket.Decode(bad, out _));
            Assert.ThrowsAny<ArgumentException>(() => VideoPacket.Decode(badText, out _));
            Assert.Throws<IOException>(() => VideoPacket.Encode(new string('x', VideoPacket.MaxMetadata + 1), null));
        }

        [Fact]
        public async Task ConnectionRecoveryBacksOffUpToTwoSecondsAndExpiresAfterTwenty()
        {
            ConnectionRecovery recovery = new ConnectionRecovery();
            // With no failures, recovery is Ready. One failure makes it Active and holds off
            // retries for a short delay.
            Assert.True(recovery.Ready);
            Assert.False(recovery.Active);
            recovery.Failed();
            Assert.True(recovery.Active);
            Assert.False(recovery.Ready);
            // The first backoff ends within 300 ms.
            await Task.Delay(300);
            Assert.True(recovery.Ready);
            // Repeated failures lengthen the delay but keep it capped, so 2.1 s is enough to be
            // Ready again.
            for (int i = 0; i < 6; i++) recovery.Failed();
            Assert.False(recovery.Ready);
            await Task.Delay(2100);
            Assert.True(recovery.Ready);
            Assert.False(recovery.Expired);
            // About twenty seconds after the first failure the recovery gives up; Reset clears
            // both Active and Expired.
            await Task.Delay(18000);
            Assert.True(recovery.Expired);
            recovery.Reset();
            Assert.False(recovery.Active);
            Assert.False(recovery.Expired);
        }

        [Fact]
        public void OnlyTransientStatusesAndNetworkFailuresAreRetried()
        {
            // Status 0 (no response), request timeout, too many requests and the 5xx server and
            // gateway errors are retried; client errors and -1 are not.
            foreach (int status in new[] { 0, 408, 429, 500, 502, 503, 504 }) Assert.True(ConnectionRecovery.TransientStatus(status));
            foreach (int status in new[] { -1, 400, 401, 403, 404, 409 }) Assert.False(ConnectionRecovery.TransientStatus(status));
            // Connection and timeout failures are retried; a certificate trust failure and a plain
            // IOException are not.
            Assert.True(ConnectionRecovery.TransientNetwork(new WebException("down", WebExceptionStatus.ConnectFailure)));
            Assert.True(ConnectionRecovery.TransientNetwork(new WebException("slow", WebExceptionStatus.Timeout)));
            Assert.False(ConnectionRecovery.TransientNetwork(new WebException("certificate", WebExceptionStatus.TrustFailure)));
            Assert.False(ConnectionRecovery.TransientNetwork(new IOException("disk")));
        }
    }
}
