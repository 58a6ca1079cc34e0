// Stand-in for the Splendid service, which can't be had here: its window, a WinForms control that
// answers the add-in through the user32 stand-in (libUser32.so) with the registered message
// WM_SPLENDID_BRIRONIX and WM_COPYDATA, and keeps its six values and the custom names of
// parameters 4-6 (slots 0 and 1) in a settings file of key=value lines, such as 4=3 or 4.0=Portrait.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SplendidService
{
    public class ServiceWindow : Control
    {
        const int WM_COPYDATA = 0x4A;
        const int GET = 0, SET = 1, GETName = 4, SETName = 5;
        const int MessageSize = 268;
        static readonly IntPtr Broadcast = new IntPtr(0xffff);

        delegate IntPtr MessageHandler(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("libUser32.so")]
        static extern uint RegisterWindowMessage(string name);
        [DllImport("libUser32.so")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("libUser32.so")]
        static extern void SetMessageHandler(MessageHandler handler);

        struct COPYDATASTRUCT
        {
            public UIntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        static readonly MessageHandler deliver = Deliver;
        static ServiceWindow current;

        readonly string path;
        readonly uint messageId;
        Dictionary<string, string> settings = new Dictionary<string, string>();
        Dictionary<string, string> settingsAtConnect;
        int lastSetValue;

        /// <summary>The connected add-in's window, or zero.</summary>
        public IntPtr AddIn { get; private set; }

        /// <summary>Reads the settings (a missing file: all 0, no names) and starts taking messages.</summary>
        public ServiceWindow(string settingsPath)
        {
            path = settingsPath;
            for (int p = 1; p <= 6; p++)
            {
                settings[p.ToString()] = "0";
            }
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path).Where(l => l.Contains('=')))
                {
                    int at = line.IndexOf('=');
                    settings[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }
            messageId = RegisterWindowMessage("WM_SPLENDID_BRIRONIX");
            CreateHandle();
            current = this;
            SetMessageHandler(deliver);
        }

        public int Value(int parameter)
        {
            return int.Parse(settings[parameter.ToString()]);
        }

        /// <summary>The service goes away: it tells the add-in and forgets it.</summary>
        public void Disconnect()
        {
            SendMessage(AddIn, messageId, Handle, (IntPtr)1);
            AddIn = IntPtr.Zero;
        }

        /// <summary>Asks the add-in for a value; returns the value of its SET reply, or -1 without one.</summary>
        public int Get(int parameter)
        {
            lastSetValue = -1;
            Send(parameter, GET, 0, "");
            return lastSetValue;
        }

        public void Set(int parameter, int value)
        {
            Send(parameter, SET, value, "");
        }

        public void SetName(int parameter, int slot, string name)
        {
            Send(parameter, SETName, slot, name);
        }

        protected override void Dispose(bool disposing)
        {
            if (current == this)
            {
                SetMessageHandler(null);
                current = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// SendMessage's handler: a broadcast reaches the service's window, a message to a handle
        /// reaches that control's WndProc; an unknown handle gets 0.
        /// </summary>
        static IntPtr Deliver(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            Control target = hWnd == Broadcast ? current : Control.FromHandle(hWnd);
            if (target == null)
            {
                return IntPtr.Zero;
            }
            Message m = Message.Create(target.Handle, (int)msg, wParam, lParam);
            target.WindowTarget.OnMessage(ref m);
            return m.Result;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == (int)messageId)
            {
                OnConnection(m.WParam, m.LParam);
            }
            else if (m.Msg == WM_COPYDATA)
            {
                OnData(m.WParam, m.LParam);
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        void OnConnection(IntPtr window, IntPtr lParam)
        {
            if (lParam == IntPtr.Zero && AddIn == IntPtr.Zero)
            {
                // The first window to announce itself; its acknowledgement then finds it connected.
                AddIn = window;
                settingsAtConnect = new Dictionary<string, string>(settings);
                SendMessage(window, messageId, Handle, IntPtr.Zero);
            }
            else if (lParam == (IntPtr)1 && window == AddIn)
            {
                AddIn = IntPtr.Zero;
            }
        }

        void OnData(IntPtr window, IntPtr lParam)
        {
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
            if (window != AddIn || cds.dwData != (UIntPtr)messageId)
            {
                return;
            }
            byte[] data = new byte[MessageSize];
            Marshal.Copy(cds.lpData, data, 0, Math.Min(cds.cbData, MessageSize));
            int parameter = data[0], behavior = data[4], value = data[8];
            string name;
            switch (behavior)
            {
                case GETName:
                    if (settings.TryGetValue(parameter + "." + value, out name))
                    {
                        Send(parameter, SETName, value, name);
                    }
                    break;
                case GET:
                    Send(parameter, SET, Value(parameter), "");
                    break;
                case SET:
                    lastSetValue = value;
                    if (parameter >= 1 && parameter <= 6)
                    {
                        settings[parameter.ToString()] = value.ToString();
                        Print(parameter, "applied");
                    }
                    else if (parameter == 0 && value == 1)
                    {
                        File.WriteAllLines(path, settings.Select(s => s.Key + "=" + s.Value));
                        PrintAll("saved");
                    }
                    else if (parameter == 0 && value == 0)
                    {
                        settings = new Dictionary<string, string>(settingsAtConnect);
                        PrintAll("restored");
                    }
                    break;
            }
        }

        void Print(int parameter, string what)
        {
            Console.WriteLine("service: {0}={1} {2}", parameter, Value(parameter), what);
        }

        void PrintAll(string what)
        {
            for (int p = 1; p <= 6; p++)
            {
                Print(p, what);
            }
        }

        void Send(int parameter, int behavior, int value, string name)
        {
            byte[] data = new byte[MessageSize];
            data[0] = (byte)parameter;
            data[4] = (byte)behavior;
            data[8] = (byte)value;
            for (int i = 0; i < name.Length; i++)
            {
                data[12 + i] = (byte)name[i];
            }
            COPYDATASTRUCT cds = new COPYDATASTRUCT { dwData = (UIntPtr)messageId, cbData = MessageSize, lpData = Marshal.AllocHGlobal(MessageSize) };
            IntPtr lpCds = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
            Marshal.Copy(data, 0, cds.lpData, MessageSize);
            Marshal.StructureToPtr(cds, lpCds, false);
            SendMessage(AddIn, WM_COPYDATA, Handle, lpCds);
            Marshal.FreeHGlobal(cds.lpData);
            Marshal.FreeHGlobal(lpCds);
        }
    }
}
