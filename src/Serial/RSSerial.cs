/*
 * Extends SerialPort with polling waits that can keep a Windows Forms UI responsive, and with a
 * guarded data event. The base DataReceived event is routed through ondata into a replacement
 * DataReceived event. WaitForData detaches that event's handlers for the length of a wait and
 * restores them before returning. m_handle marks a running handler and m_closing blocks new ones,
 * so Close can wait for a running handler before closing; Stop ends a wait early. RSPortNameList
 * and ShowConfig let the settings be edited in a PropertyGrid.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace BelnoRel.Serial {
    public class RSSerial : System.IO.Ports.SerialPort {
        // Serial port communicates synchronously
        public class RSPortNameList : StringConverter {
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
                return true;// True到该字段和变量旁边显示下拉箭头
            }
            public override System.ComponentModel.TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context) {
                return new TypeConverter.StandardValuesCollection(SerialPort.GetPortNames());
            }
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) {
                // Limits the grid to the listed values instead of free text.
                return true;
            }
        }

        private bool m_stop;
        private bool m_closing;
        /// <summary>
        /// Set while a DataReceived handler runs; Close spins until it clears.
        /// </summary>
        private bool m_handle;

        [Browsable(true)]
        [TypeConverter(typeof(RSPortNameList))]
        [DefaultValue("COM1")]
        [MonitoringDescription("PortName")]
        public new string PortName { get { return base.PortName; } set { base.PortName = value; } }

        // Mono未实现这三个属性的读取 属性表显示时会出错 故隐藏
        [Browsable(false)]
        public new bool DiscardNull { get { return base.DiscardNull; } set { base.DiscardNull = value; } }
        [Browsable(false)]
        public new byte ParityReplace { get { return base.ParityReplace; } set { base.ParityReplace = value; } }
        [Browsable(false)]
        public new int ReceivedBytesThreshold { get { return base.ReceivedBytesThreshold; } set { base.ReceivedBytesThreshold = value; } }

        /// <summary>
        /// 确定是否在正在靠等待的操作中阻塞消息循环
        /// </summary>
        [Description("在需要等待的操作中是否阻塞消息循环。 默认 false")]
        public bool Blocking { get; set; }

        [MonitoringDescription("SerialDataReceived")]
        public new event SerialDataReceivedEventHandler DataReceived;

        private void ondata(object sender, SerialDataReceivedEventArgs e) {
            // Once Close has begun, events are dropped so that no handler starts during shutdown.
            if (m_closing) return;
            m_handle = true;
            try {
                if (DataReceived != null) DataReceived(sender, e);
            } catch {
                // The flag is cleared before rethrowing so that Close does not spin forever.
                m_handle = false;
                throw;
            }
            m_handle = false;
        }

        private static Delegate[] UnloadEvent(RSSerial serial) {
            SerialDataReceivedEventHandler de = (SerialDataReceivedEventHandler)serial.GetType().BaseType.GetField(
                "DataReceived", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(serial);
            if (de == null) return null;
            Delegate[] list = de.GetInvocationList();
            if (list.Length == 0) return null;
            foreach (Delegate i in list) serial.DataReceived -= (SerialDataReceivedEventHandler)i;
            return list;
        }

        private static void LoadEvent(RSSerial serial, Delegate[] dl) {
            if (dl == null) return;
            foreach (Delegate i in dl) serial.DataReceived += (SerialDataReceivedEventHandler)i;
        }

        public RSSerial()	:base() {
            m_closing = false;
            m_handle = false;
            Blocking = false;
            base.DataReceived += new SerialDataReceivedEventHandler(ondata);
        }

        public void Stop() { m_stop = true; }

        public new void Close() {
            m_closing = true;
            while (m_handle) Application.DoEvents();
            base.Close();
        }

        public new void Open() {
            m_closing = false;
            // Resets flags that a previous Close may have left set.
            m_handle = false;
            base.Open();
        }

        /// <summary>
        /// Waits until at least count bytes are queued, then reads them and returns the number
        /// read, or 0 on timeout or Stop. Time is counted in 20 ms sleeps, so time spent in
        /// DoEvents comes on top.
        /// </summary>
        public int WaitForData(byte[] buffer, int offset, int count, int timeout) {
            int tm = 0;
            SerialDataReceivedEventHandler handler = DataReceived;
            DataReceived = null;
            m_stop = false;
            while (tm <= timeout) {
                if (m_stop) break;
                if (BytesToRead >= count) {
                    count = Read(buffer, offset, count);
                    DataReceived = handler;
                    return count;
                }
                // With Blocking false, the message loop keeps running, which is how a Stop call
                // from the UI can arrive during the wait.
                if (!Blocking) Application.DoEvents();
                Thread.Sleep(20);
                tm += 20;
                if (BytesToRead >= count) {
                    count = Read(buffer, offset, count);
                    DataReceived = handler;
                    return count;
                }
            }
            DataReceived = handler;
            return 0;
        }

        /// <summary>
        /// Returns the number of queued bytes without reading them, or 0. Example: timeout 5000
        /// lets tm run 0, 20, …, 5000, up to 251 sleeps.
        /// </summary>
        public int WaitForData(int timeout) {
            int tm = 0;
            SerialDataReceivedEventHandler handler = DataReceived;
            DataReceived = null;
            m_stop = false;
            while (tm <= timeout) {
                if (m_stop) break;
                if (BytesToRead > 0) {
                    DataReceived = handler;
                    return BytesToRead;
                }
                if (!Blocking) Application.DoEvents();
                Thread.Sleep(20);
                tm += 20;
                if (BytesToRead > 0) {
                    DataReceived = handler;
                    return BytesToRead;
                }
            }
            DataReceived = handler;
            return 0;
        }

        public void ShowConfig() {
            using (Form form = new Form()) {
                PropertyGrid grid = new PropertyGrid();
                grid.Dock = DockStyle.Fill;
                grid.SelectedObject = this;
                form.Controls.Add(grid);
                // The dialog is modal, and edits apply directly to this port object.
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Example result: "COM1,9600,None,8,One".
        /// </summary>
        public String Info() {
            return this.PortName + "," +
                this.BaudRate.ToString() + "," +
                this.Parity.ToString() + "," +
                this.DataBits.ToString() + "," +
                this.StopBits.ToString();
        }
    }
}
