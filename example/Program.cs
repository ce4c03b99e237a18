/*
 * Reads one data identifier from a meter over the command line: opens the serial port named by the
 * first argument, builds a read frame for the address in the second, sends it with Comm and prints
 * the answer, returning 1 when Comm gives null.
 */
using System;
using BelnoRel.DLT645;

namespace BelnoRel.Example {
    class Program {
        // Example.exe PORT ADDRESS DI : 读表计数据标识DI
        static int Main(string[] args) {
            RSCommDLT645 comm = new RSCommDLT645();
            comm.Serial.PortName = args[0];
            comm.Serial.Blocking = true; // 控制台程序没有消息循环
            Console.WriteLine("Port: " + comm.Serial.Info());
            comm.Serial.Open();

            RSFrame645 tx = new RSFrame645();
            tx.Address = args[1];
            tx.CtrlWord = 0x11;
            tx.DLen = 4;
            // The eight hex digits are taken from the right end, so "00010000" fills Data with 00
            // 00 01 00.
            for (int i = 0; i < 4; ++i) tx.Data[i] = Convert.ToByte(args[2].Substring(6 - 2 * i, 2), 16); // DI0在前
            Console.WriteLine("Sent:    " + tx.GetFrameString());

            RSFrame645 rx = comm.Comm(tx);
            comm.Serial.Close();
            if (rx == null) {
                Console.WriteLine("No answer");
                return 1;
            }
            Console.WriteLine("Address: " + rx.Address);
            Console.WriteLine("Control: " + rx.CtrlWord.ToString("X2"));
            Console.WriteLine("Data:    " + rx.GetDataString());
            return 0;
        }
    }
}
