/*
 * Holds one DL/T 645 frame (address, control word, data field) and converts it to and from raw
 * bytes. ToFrame finds a complete frame in a buffer and decodes it into the fields. ToBuffer
 * writes the fields back out, with optional filler bytes in front. Handle33 applies the same 0x33
 * offset in both directions, and the Get*String helpers render the data or the whole frame as hex
 * through RSTools.
 */
using System;

namespace BelnoRel.DLT645 {
    public class RSFrame645 {
        private string m_address;
        public byte CtrlWord;
        public int DLen;           // 数据域数据长度 
        public byte[] Data;   // 数据域数据 

        public int PrefixCharCount;     // 前面预留的前导字符数量 
        public byte PrefixChar;
        public bool Handle33;      // 帧数据域数据是否要加33H

        public string Address { 
            get { return m_address; }
            // Example: setting "123" stores "000000000123"; ToBuffer reads only the first 12
            // characters as six hex pairs.
            set { m_address = value.PadLeft(12, '0'); }
        }

        public RSFrame645() {
            m_address = "000000000000";
            CtrlWord = 0;
            DLen = 0;
            Data = new Byte[1024];
            PrefixCharCount = 0;
            PrefixChar = 0xFE;
            Handle33 = true;
        }

        // 解析帧数据
        public int ToFrame(byte[] srcBuf, int offset, int len) {
            int iStart = -1;
            int end = Math.Min(offset + len, srcBuf.Length);
            // A candidate needs 0x68 at i and i+7, a length byte at i+9 (DLen), its checksum at
            // i+DLen+10 and 0x16 at i+DLen+11, all before end; for example, DLen 4 spans i..i+15.
            // Scanning continues past a match, so iStart ends at the last valid frame, and a
            // checksum mismatch returns -1 at once.
            for (int i = offset; i < end; ++i) {
                // 查找有效帧 判断帧头帧尾帧类型 已经帧长度
                if ((i + 12 <= end) && (srcBuf[i] == 0x68) && (srcBuf[i + 7] == 0x68)
                    && (i + srcBuf[i + 9] + 12 <= end)
                    && (srcBuf[i + srcBuf[i + 9] + 11] == 0x16)) {
                    // 校验和验证
                    if (RSTools.CalcCS(srcBuf, i, srcBuf[i + 9] + 10) != srcBuf[i + srcBuf[i + 9] + 10]) return -1;
                    iStart = i;
                }
            }

            if (iStart == -1) return -1;

            // Address bytes sit low byte first at iStart+1..+6, so they are read backwards into
            // the 12-digit string.
            m_address =
                srcBuf[iStart + 6].ToString("X2") +
                srcBuf[iStart + 5].ToString("X2") +
                srcBuf[iStart + 4].ToString("X2") +
                srcBuf[iStart + 3].ToString("X2") +
                srcBuf[iStart + 2].ToString("X2") +
                srcBuf[iStart + 1].ToString("X2");
            CtrlWord = srcBuf[iStart + 8];
            DLen = srcBuf[iStart + 9];
            for (int i = 0; i < DLen; ++i) {
                if (Handle33) { // 数据域数据减 33H
                    // Subtraction wraps in a byte: 0x35 becomes 0x02 and 0x10 becomes 0xDD.
                    Data[i] = (byte)(srcBuf[10 + i + iStart] - 0x33); 
                } else { 
                    Data[i] = srcBuf[10 + i + iStart];
                }
            } 
            // Returns where the frame starts, not its length; the frame occupies DLen+12 bytes
            // from there.
            return iStart;
        }
        
        public int ToBuffer(byte[] destBuf, int offset) {
            // 生成数据帧 帧长度为(12 + DLen)
            int cmdLen = DLen + 12; // 帧长度
            int pLen = PrefixCharCount; // 前导字符长度
            // Filler bytes (0xFE by default) precede the first 0x68 and are left out of the
            // checksum.
            for (int i = 0; i < pLen; ++i) destBuf[i] = PrefixChar; // 帧填充字符
            destBuf[pLen] = 0x68;
            // Pairs are taken from the end of the string, so "000000000123" writes 0x23, 0x01,
            // then four 0x00.
            destBuf[1 + pLen] = Convert.ToByte(Address.Substring(10, 2), 16);
            destBuf[2 + pLen] = Convert.ToByte(Address.Substring(8, 2), 16);
            destBuf[3 + pLen] = Convert.ToByte(Address.Substring(6, 2), 16);
            destBuf[4 + pLen] = Convert.ToByte(Address.Substring(4, 2), 16);
            destBuf[5 + pLen] = Convert.ToByte(Address.Substring(2, 2), 16);
            destBuf[6 + pLen] = Convert.ToByte(Address.Substring(0, 2), 16);
            destBuf[7 + pLen] = 0x68;
            destBuf[8 + pLen] = CtrlWord;// 控制字
            destBuf[9 + pLen] = (byte)DLen;  // 数据域长度
            // 数据域
            if (Handle33) { 
                for (int i = 0; i < destBuf[9 + pLen]; ++i)
                    destBuf[i + 10 + pLen] = (byte)(Data[i] + 0x33); 
            } else {
                for (int i = 0; i < destBuf[9 + pLen]; ++i) destBuf[i + 10 + pLen] = Data[i];
            }
            // 校验和
            destBuf[10 + destBuf[9 + pLen] + pLen] = RSTools.CalcCS(destBuf, pLen, destBuf[pLen + 9] + 10);
            destBuf[11 + destBuf[9 + pLen] + pLen] = 0x16;
            // Total bytes written: DLen 4 with four filler bytes gives 4 + 16 = 20.
            return cmdLen + PrefixCharCount;
        }

        public string GetDataString() {
            return RSTools.ByteArrayToHexStr(Data, 0, DLen, true);
        }

        public string GetFrameString() {
            byte[] buf = new byte[512];
            int pLen = ToBuffer(buf, 0);
            return RSTools.ByteArrayToHexStr(buf, 0, pLen, true);
        }

        public string GetFrameStringSub33() {
            byte[] buf = new byte[512];
            int pLen = ToBuffer(buf, 0);
            // In this copy only, the data field is overwritten with Data as stored, so the text
            // shows values without the 0x33 offset while the checksum still belongs to the offset
            // bytes.
            for (int i = 0; i < buf[9 + PrefixCharCount]; ++i) buf[i + 10 + PrefixCharCount] = Data[i];
            return RSTools.ByteArrayToHexStr(buf, 0, pLen, true);
        }
    }
}
