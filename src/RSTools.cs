/*
 * Byte helpers for frames: an additive checksum over a range and the hex text of a range.
 */
using System;
using System.Text;

namespace BelnoRel {
    public static class RSTools {
        // 校验和: 从offset起len个字节之和 模256
        public static byte CalcCS(byte[] buf, int offset, int len) {
            int sum = 0;
            for (int i = offset; i < offset + len; ++i) sum += buf[i];
            // The cast keeps only the low eight bits, so bytes 0x80 and 0x90 sum to 0x110 and give
            // 0x10.
            return (byte)sum;
        }

        // 字节数组转十六进制字符串 space为true时字节之间以空格分隔
        public static string ByteArrayToHexStr(byte[] buf, int offset, int len, bool space) {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + len; ++i) {
                if (space && i > offset) sb.Append(' ');
                // Two uppercase digits per byte, so 0x0A becomes "0A" and the text has no trailing
                // space.
                sb.Append(buf[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
