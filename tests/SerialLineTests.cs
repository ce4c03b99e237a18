/*
 * Runs RSCommDLT645 against a Python meter stub over a temporary link. MeterFixture starts one
 * stub per test class and removes it afterwards. Each test opens the port anew, drops leftover
 * input, and closes the port in Dispose. The tests cover a read the stub answers, a read to an
 * unknown address returning null, OnReceive firing only with AutoReceive, timed WaitForData reads,
 * and the ShowConfig property grid.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelnoRel.DLT645;
using BelnoRel.Serial;
using Xunit;

namespace BelnoRel.Tests {
    // 在临时链接上启动表计替身 stubs/meter.py 持有数据标识00010000
    public class MeterFixture : IDisposable {
        public const string Address = "112233445566";
        /// <summary>
        /// A fresh GUID gives each fixture its own link path in the temp folder.
        /// </summary>
        public readonly string Link = Path.Combine(Path.GetTempPath(), "belnorel-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_meter;

        public MeterFixture() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "meter.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            ProcessStartInfo info = new ProcessStartInfo("python3",
                Path.Combine(dir, "stubs", "meter.py") + " " + Link + " " + Address + " 00010000=00123456");
            info.UseShellExecute = false;
            m_meter = Process.Start(info);
            // Waits at most 250 × 20 ms = 5 s for the stub to create the link; the fixture goes on
            // even if it never appears.
            for (int i = 0; i < 250 && !File.Exists(Link); ++i) Thread.Sleep(20);
        }

        public void Dispose() {
            // Stops the stub before deleting the link it created.
            m_meter.Kill();
            m_meter.WaitForExit();
            File.Delete(Link);
        }
    }

    public class SerialLineTests : IClassFixture<MeterFixture>, IDisposable {
        private readonly RSCommDLT645 m_comm = new RSCommDLT645();

        public SerialLineTests(MeterFixture meter) {
            m_comm.Serial.PortName = meter.Link;
            m_comm.Serial.Open();
            m_comm.Serial.DiscardInBuffer(); // 丢弃上一个测试留下的数据
        }

        public void Dispose() {
            m_comm.Serial.Close();
        }

        private static RSFrame645 Read(string address) {
            RSFrame645 frame = new RSFrame645();
            frame.Address = address;
            frame.CtrlWord = 0x11;
            frame.DLen = 4;
            // Data 00 00 01 00 is DI 00010000 with DI0 first, the identifier the fixture gives the
            // stub.
            new byte[] { 0x00, 0x00, 0x01, 0x00 }.CopyTo(frame.Data, 0);
            return frame;
        }

        [Fact]
        public void CommReturnsTheAnswer() {
            RSFrame645 rx = m_comm.Comm(Read(MeterFixture.Address));
            Assert.Equal(MeterFixture.Address, rx.Address);
            // 0x91 is the request's 0x11 with bit 0x80 set.
            Assert.Equal(0x91, rx.CtrlWord);
            // The answer data repeats the identifier, then the stub's value bytes 00 12 34 56.
            Assert.Equal("00 00 01 00 00 12 34 56", rx.GetDataString());
        }

        [Fact]
        public void CommWithoutAnswerReturnsNull() {
            // The stub was started only for 112233445566, so nothing answers this address; fewer
            // attempts and a shorter wait keep the test brief.
            m_comm.AttemptTimes = 2;
            m_comm.WaitTimeout = 300;
            Assert.Null(m_comm.Comm(Read("999999999999")));
        }

        [Fact]
        public void DataReceivedRaisesOnReceiveOnlyInAutoReceive() {
            RSFrame645 received = null;
            m_comm.OnReceive += (sender, frame) => received = frame;
            m_comm.Send(Read(MeterFixture.Address));
            // Polls up to 100 × 20 ms for 24 bytes: four FE bytes plus a 20-byte answer carrying 8
            // data bytes.
            for (int i = 0; i < 100 && m_comm.Serial.BytesToRead < 24; ++i) Thread.Sleep(20);
            // Mono从不触发DataReceived 由测试通过反射触发
            ConstructorInfo ctor = typeof(SerialDataReceivedEventArgs).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialData) }, null);
            object[] args = { ctor.Invoke(new object[] { SerialData.Chars }) };
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            // With AutoReceive off, the event must leave received null and the answer buffered for
            // the second raise to parse.
            raise.Invoke(m_comm.Serial, args);
            Assert.Null(received);
            m_comm.AutoReceive = true;
            raise.Invoke(m_comm.Serial, args);
            Assert.Equal(MeterFixture.Address, received.Address);
            Assert.Equal(0x91, received.CtrlWord);
            Assert.Equal("00 00 01 00 00 12 34 56", received.GetDataString());
        }

        [Fact]
        public void WaitForDataReadsCountOrTimesOut() {
            // With nothing sent, the wait ends at the timeout and reports 0 bytes.
            Assert.Equal(0, m_comm.Serial.WaitForData(200));
            m_comm.Send(Read(MeterFixture.Address));
            byte[] buffer = new byte[8];
            Assert.Equal(4, m_comm.Serial.WaitForData(buffer, 2, 4, 2000));
            // Only positions 2 to 5 are written, and the first four bytes the stub sends are FE.
            Assert.Equal(new byte[] { 0, 0, 0xFE, 0xFE, 0xFE, 0xFE, 0, 0 }, buffer);
        }

        [Fact]
        public void ShowConfigShowsThePortInAGrid() {
            PropertyGrid grid = null;
            // The WinForms timer ticks on the message loop of ShowConfig's window; it grabs the
            // grid and closes the form so ShowConfig returns.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 300;
            timer.Tick += (sender, e) => {
                timer.Stop();
                Form form = Application.OpenForms[0];
                grid = form.Controls.OfType<PropertyGrid>().Single();
                Application.DoEvents(); // 先让表格画出: Mono画出时读取各属性
                form.Close();
            };
            Exception painting = null;
            // Exceptions from painting the grid go to Application.ThreadException rather than this
            // test, so they are caught here and checked afterwards.
            ThreadExceptionEventHandler failed = (sender, e) => painting = e.Exception;
            Application.ThreadException += failed;
            timer.Start();
            m_comm.Serial.ShowConfig();
            Application.ThreadException -= failed;
            // The grid edits the port object itself.
            Assert.Same(m_comm.Serial, grid.SelectedObject);
            Assert.Null(painting);
        }
    }
}
