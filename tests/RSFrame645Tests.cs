/*
 * Checks that RSFrame645 builds frames to exact byte strings and parses them back, including input
 * with leading noise, a wrong checksum and a truncated end.
 */
using System;
using System.Linq;
using BelnoRel.DLT645;
using Xunit;

namespace BelnoRel.Tests {
    public class RSFrame645Tests {
        // 地址不足12位 数据含大于CCH的字节 两个前导FE
        private static RSFrame645 NewFrame() {
            RSFrame645 frame = new RSFrame645();
            frame.Address = "12345";
            frame.CtrlWord = 0x11;
            frame.DLen = 4;
            new byte[] { 0x00, 0x00, 0x01, 0xE0 }.CopyTo(frame.Data, 0);
            frame.PrefixCharCount = 2;
            return frame;
        }

        private static byte[] Hex(string s) {
            return s.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        [Fact]
        public void BuildsFrame() {
            RSFrame645 frame = NewFrame();
            // Address 12345 is padded to 000000012345 and sent low byte first as 45 23 01 00 00
            // 00; each data byte gets 0x33 added, with E0 wrapping to 13; the checksum FB sums
            // from the first 68, leaving out the FE bytes.
            Assert.Equal("FE FE 68 45 23 01 00 00 00 68 11 04 33 33 34 13 FB 16", frame.GetFrameString());
            // The Sub33 text shows the data unshifted but keeps FB, the checksum of the shifted
            // bytes.
            Assert.Equal("FE FE 68 45 23 01 00 00 00 68 11 04 00 00 01 E0 FB 16", frame.GetFrameStringSub33());
            Assert.Equal("00 00 01 E0", frame.GetDataString());
            frame.Handle33 = false;
            // Without the 0x33 shift the sum is 0x14E + 0xE1 = 0x22F, so the checksum is 2F.
            Assert.Equal("FE FE 68 45 23 01 00 00 00 68 11 04 00 00 01 E0 2F 16", frame.GetFrameString());
        }

        [Fact]
        public void ParsesFrameAfterOtherBytes() {
            RSFrame645 frame = new RSFrame645();
            byte[] buf = Hex("00 FE FE 68 45 23 01 00 00 00 68 11 04 33 33 34 13 FB 16");
            // The result 3 is the index of the first 68, after the 00 and the two FE bytes.
            Assert.Equal(3, frame.ToFrame(buf, 0, buf.Length));
            // The parsed address comes back as all twelve digits, zero-padded.
            Assert.Equal("000000012345", frame.Address);
            Assert.Equal(0x11, frame.CtrlWord);
            Assert.Equal(4, frame.DLen);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x01, 0xE0 }, frame.Data.Take(4).ToArray());
        }

        [Fact]
        public void RejectsBadChecksumAndShortBuffer() {
            // FA instead of FB; next, a buffer missing the final 16. Both give -1.
            byte[] bad = Hex("68 45 23 01 00 00 00 68 11 04 33 33 34 13 FA 16");
            Assert.Equal(-1, new RSFrame645().ToFrame(bad, 0, bad.Length));
            byte[] shortBuf = Hex("68 45 23 01 00 00 00 68 11 04 33 33 34 13 FB");
            Assert.Equal(-1, new RSFrame645().ToFrame(shortBuf, 0, shortBuf.Length));
        }
    }
}
