/*
 * Exchanges DL/T 645 frames over an RSSerial port, either on request or as they arrive. Received
 * bytes collect in m_rxBuf, and m_rxLen counts them. has645 locates a checked frame there and
 * parse645 decodes it; that frame and every byte before it are then shifted out. Comm sends a
 * frame and then calls Recv, which polls through wait645. With AutoReceive set, OnSerialComm does
 * the same work from the port's data event and raises OnReceive.
 */
using System;
using BelnoRel.Serial;

namespace BelnoRel.DLT645 {
    public delegate void RSDLT645_ReceiveHandler(object sender, RSFrame645 frame);

    public class RSCommDLT645 : System.ComponentModel.Component {
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Count of valid bytes at the front of m_rxBuf; every byte beyond it is kept zeroed.
        /// </summary>
        private int m_rxLen;

        /// <summary>
        /// 串口通讯
        /// </summary>
        public RSSerial Serial;

        /// <summary>
        /// 等待DL645帧超时，对于客户端为等待发送命令后主站响应，对于服务器位等待接收数据过程中 主站响应超时
        /// </summary>
        [System.ComponentModel.Description("通讯等待超时时间 毫秒级别")]
        public int WaitTimeout { get; set; }
        /// <summary>
        /// 自动接收模式下可以直接调用OnReveive事件，否则由Recv()接收数据
        /// </summary>
        [System.ComponentModel.Description("是否自动接收通讯帧")]
        public bool AutoReceive { get; set; }

        /// <summary>
        /// 通讯不成功时待发送命令尝试次数
        /// </summary>
        [System.ComponentModel.Description("通讯尝试的次数")]
        public int AttemptTimes { get; set; }

        /// <summary>
        /// 自动接收模式下接收到645帧响应被调用
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("在自动接收模式下收到DLT645完整帧的时触发")]
        public event RSDLT645_ReceiveHandler OnReceive;

        /// <summary>
        /// Returns the offset of the first frame whose layout and checksum both hold. On a checksum
        /// mismatch it drops everything through the end of that frame and returns -1 without
        /// scanning further.
        /// </summary>
        private int has645()
        {
            // 检查645帧
            for (int i = 0; i < m_rxLen; ++i)
            {
                // 判断645帧头帧尾帧类型 已经帧长度
                if ((i + 12 <= m_rxLen) && (m_rxBuf[i] == 0x68) && (m_rxBuf[i + 7] == 0x68)
                    && (i + m_rxBuf[i + 9] + 12 <= m_rxLen) && (m_rxBuf[i + m_rxBuf[i + 9] + 11] == 0x16))
                {
                    // 校验和验证
                    if (RSTools.CalcCS(m_rxBuf, i, m_rxBuf[i + 9] + 10) != m_rxBuf[i + m_rxBuf[i + 9] + 10])
                    {
                        // CS校验不通过，remove出列表
                        int len = m_rxBuf[i + 9] + 12;
                        // Example: m_rxLen 30 and a bad frame at 2 with DLen 4 (len 16): bytes
                        // 18..29 move to 0..11, and m_rxLen becomes 12.
                        Buffer.BlockCopy(m_rxBuf, i + len, m_rxBuf, 0, m_rxLen - (i + len));
                        m_rxLen -= (i + len);
                        Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
                        return -1;
                    }
                    else return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A frame already buffered is returned at once. Otherwise each wait can itself take up to
        /// WaitTimeout, so a silent port ends on the first wait.
        /// </summary>
        private int wait645() {
            int len = 0, iStart = -1;
            if ((iStart = has645()) >= 0) return iStart;

            int tick = Environment.TickCount;
            while ((Environment.TickCount - tick) < WaitTimeout) {
                if ((len = this.Serial.WaitForData(WaitTimeout)) <= 0) return -1;
                // Data that would overflow 1024 bytes discards the whole buffer, including any
                // partial frame.
                if (len + m_rxLen > BUFFER_SIZE) { // 缓冲溢出
                    ClearBuffer();
                    return -1;
                }
                this.Serial.Read(m_rxBuf, m_rxLen, len);
                m_rxLen += len;
                if ((iStart = has645()) >= 0) return iStart;
            }
            return -1;
        }

        /// <summary>
        /// Decodes the same way as RSFrame645.ToFrame, at a position has645 has already checked.
        /// </summary>
        private void parse645(RSFrame645 frame, byte[] srcBuf, int iStart) {
            frame.Address =
                srcBuf[iStart + 6].ToString("X2") + 
                srcBuf[iStart + 5].ToString("X2") +
                srcBuf[iStart + 4].ToString("X2") +
                srcBuf[iStart + 3].ToString("X2") +
                srcBuf[iStart + 2].ToString("X2") +
                srcBuf[iStart + 1].ToString("X2");
            frame.CtrlWord = srcBuf[iStart + 8];
            frame.DLen = srcBuf[iStart + 9];
            for (int i = 0; i < frame.DLen; ++i) {
                if (frame.Handle33) { // 数据域数据减 33H
                    frame.Data[i] = (byte)(srcBuf[10 + i + iStart] - 0x33);
                } else {
                    frame.Data[i] = srcBuf[10 + i + iStart];
                }
            } 
        }

        private void OnSerialComm(object sender, System.IO.Ports.SerialDataReceivedEventArgs e) {
            // Outside automatic mode, bytes stay in the port for Recv to read.
            if (AutoReceive == false) return;

            int len = 0, iStart = -1;
            while ((len = this.Serial.BytesToRead) > 0) {
                if (len + m_rxLen > BUFFER_SIZE) { // 缓冲溢出
                    ClearBuffer();
                    return;
                }
                this.Serial.Read(m_rxBuf, m_rxLen, len);
                m_rxLen += len;
                // Reading stops at the first frame found, so at most one frame is dispatched per
                // event.
                if ((iStart = has645()) >= 0) break;
            } 
            if (iStart < 0) return; // 不是有效的645帧 返回状况
            RSFrame645 frame = new RSFrame645();
            parse645(frame, m_rxBuf, iStart);
            int len645 = frame.DLen + 12;
            // Removes the frame and anything before it, leaving any later bytes at the front of
            // m_rxBuf.
            Buffer.BlockCopy(m_rxBuf, iStart + len645, m_rxBuf, 0, m_rxLen - (iStart + len645));
            m_rxLen -= (iStart + len645);
            Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
            if (OnReceive != null) OnReceive(this, frame);
        }

        private byte[] m_txBuf = new byte[BUFFER_SIZE];
        private byte[] m_rxBuf = new byte[BUFFER_SIZE];

        public RSCommDLT645() {
            WaitTimeout = 5000; // default 5s
            AutoReceive = false;
            AttemptTimes = 1;
            // 初始化串口
            Serial = new RSSerial();
            Serial.BaudRate = 9600;
 
            // This is RSSerial's own DataReceived, which WaitForData detaches while it polls, so
            // this handler and wait645 do not read the same bytes.
            Serial.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(OnSerialComm);
        }

        public void ClearBuffer() {
            Array.Clear(m_rxBuf, 0, BUFFER_SIZE);
            m_rxLen = 0;
        }

        /// <summary>
        /// 发送一帧
        /// </summary>
        public void Send(RSFrame645 txFrame) { 
            int txLen = txFrame.ToBuffer(m_txBuf, 0);
            Serial.Write(m_txBuf, 0, txLen);
        }

        public RSFrame645 Recv() {
            RSFrame645 rxFrame = null;
            // Clearing first discards bytes left from earlier traffic, so only a reply arriving
            // after this point can match.
            ClearBuffer();
            int iStart = wait645();
            // A negative iStart means a timeout or an overflow, and null is returned.
            if (iStart >= 0) {
                rxFrame = new RSFrame645();
                parse645(rxFrame, m_rxBuf, iStart);

                int len645 = rxFrame.DLen + 12;
                Buffer.BlockCopy(m_rxBuf, iStart + len645, m_rxBuf, 0, m_rxLen - (iStart + len645));
                m_rxLen -= (iStart + len645);
                Array.Clear(m_rxBuf, m_rxLen, BUFFER_SIZE - m_rxLen);
            }
            return rxFrame;
        }

        // 通讯一帧
        public RSFrame645 Comm(RSFrame645 txFrame) {
            RSFrame645 rxFrame = null;
            ClearBuffer();
            // Each attempt resends the same frame; with AttemptTimes 0, nothing is sent and null
            // is returned.
            for (int i = 0; i < AttemptTimes; ++i) {
                Send(txFrame);
                rxFrame = Recv();
                if (rxFrame != null) break; 
            }
            return rxFrame;
        }
    }   
}
