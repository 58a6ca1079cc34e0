/*
 * Links a Media Center add-in to an outside settings service through Windows messages and mirrors
 * six of its settings as Choice objects. SpMain is a Form whose window handle serves as the
 * endpoint. It broadcasts a connect on a registered message, keeps the handle of the first peer
 * that answers, and replies to that peer. After that, data travels as WM_COPYDATA packets of 268
 * bytes: one-byte fields at offsets 0, 4 and 8 (parameter, behavior, value), then a zero-ended
 * name from offset 12. Application builds the Choice lists and sends requests through SpMain.
 * SpMain writes incoming values and names back into Application and its own StrCustomer array.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using System.Text;
using System.Runtime.InteropServices;
using Microsoft.MediaCenter;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;

namespace Splendid
{
    /// <summary>
    /// Both directions share the m_Msg and m_Msg2 buffers, so a packet being built by SendingMsg
    /// and one being decoded in WndProc use the same arrays.
    /// </summary>
    public class SpMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Standard Win32 message number for WM_COPYDATA; the receiver may read the data only while
        /// handling the message.
        /// </summary>
        public const uint WM_COPYDATA = 0x4A;
        public const int WM_TIMER = 0x0113;

        [DllImport("User32.dll")]
        public static extern int FindWindow(string strClassName, string strWindowName);
        /// <summary>
        /// Every process that registers the same string gets the same message number, which is how
        /// both sides agree on uCallBack.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint RegisterWindowMessage(string msg);

        [DllImport("User32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("User32.dll")]
        public static extern int PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        // 取前台窗口
        [DllImport("user32.dll")]
        public static extern int GetForegroundWindow();

        #region struct

        /// <summary>
        /// Matches the Win32 COPYDATASTRUCT layout, so the field order must not change. dwData
        /// carries uCallBack as a tag, cbData the byte count and lpData the buffer.
        /// </summary>
        public struct COPYDATASTRUCT
        {
            public UIntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Decoded form of a packet. StrCust holds up to 256 name characters, widened from single
        /// bytes.
        /// </summary>
        public struct SPLPMESSAGE
        {
            public uint Parameter;
            public uint Behavior;
            public uint Value;
            public char[] StrCust;

        }

        /// <summary>
        /// Raw packet buffer: 12 header bytes followed by 256 name bytes, 268 in all.
        /// </summary>
        public struct SPLPMESSAGE2
        {
            public Byte[] StrCust;
        }

        /// <summary>
        /// Sent as the LParam of the uCallBack message: 0 means connect, 1 means disconnect.
        /// </summary>
        private enum SPLPWCONNECT
        {
            CONNECT_ON,
            CONNECT_OFF
        }

        /// <summary>
        /// Carried in byte 4 of a packet: GET=0, SET=1, GETOK=2, SETOK=3, GETName=4, SETName=5.
        /// WndProc acts only on SET, GET and SETName.
        /// </summary>
        internal enum SPLPWBEHAVIOR
        {
            SPBEHAVIOR_GET,
            SPBEHAVIOR_SET,
            SPBEHAVIOR_GETOK,
            SPBEHAVIOR_SETOK,
            SPBEHAVIOR_GETName,
            SPBEHAVIOR_SETName,
        }



        /// <summary>
        /// Sent as the value byte with parameter 0 when the add-in closes: CANCEL=0, OK=1.
        /// </summary>
        internal enum SPLPWEVENT
        {
            SPEVENT_CANCEL,
            SPEVENT_OK
        }
        #endregion

        private System.Timers.Timer timerWaiting = new System.Timers.Timer(); 
        //Data
        COPYDATASTRUCT CDs;
        SPLPMESSAGE m_Msg;
        SPLPMESSAGE2 m_Msg2;
        /// <summary>
        /// Stays 0 until InitPrivateMsg registers the message. It tags every outgoing packet and
        /// every packet WndProc accepts.
        /// </summary>
        public uint uCallBack;
        public IntPtr iHandle;
        /// <summary>
        /// 0xffff is the Win32 HWND_BROADCAST handle, which addresses all top-level windows.
        /// </summary>
        public IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        /// <summary>
        /// A zero value means no peer is connected. The first connect sets it, a disconnect clears
        /// it, and SendingMsg sends to it.
        /// </summary>
        public IntPtr hConnect = new IntPtr(0);
        /// <summary>
        /// Two custom names for each of parameters 4, 5 and 6. Index = (parameter - 4) * 2, plus 1
        /// when the value byte is not 0; parameter 5 with value 1 goes to index 3.
        /// </summary>
        public string[] StrCustomer;
        private Application spApp;

        /// <summary>
        /// Creating the object starts the 3 s timer, so the wait counts from when Application is
        /// constructed, not from when InitPrivateMsg runs.
        /// </summary>
        public SpMain(Application App)
        {
            spApp = App;
            m_Msg.StrCust = new char[256];
            m_Msg2.StrCust = new Byte[268];
            StrCustomer = new string[6];
            timerWaiting.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer);
            // This is a 3 s wait for the service, counted from construction. WndProc stops it on
            // connect. Otherwise OnTimer shows the notice and closes, on the window thread.
            timerWaiting.SynchronizingObject = this;
            timerWaiting.Interval = 3000;
            timerWaiting.Enabled = true;     
        }
        
          //Event : TimeOut
        public void OnTimer(object source, System.Timers.ElapsedEventArgs e)
        { 
            // A connect may have stopped the timer after this event was queued: then it is void.
            if (!timerWaiting.Enabled) { return; }
            timerWaiting.Enabled = false; //add one timer to avoid system hang when it can't connect SP
            // Shows the notice dialog and closes the application.
            spApp.DialogShow();
        
        }

        //--------------------- overwrite WndProc for watch CallBack message & message from SP
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {

            //---Check if SP pass the Message
            if (m.Msg == uCallBack)
            {
                // Our own broadcast also reaches this top-level window; checking WParam drops it.
                if (m.WParam != this.Handle)
                {
                    //monitor connect (LParam = 0) or disconnect (LParam = 1)
                    if (m.LParam == (IntPtr)SPLPWCONNECT.CONNECT_ON && hConnect == new IntPtr(0))
                    {
                        // Only the first connect is accepted. The timer stops, and the peer's
                        // handle is taken from WParam.
                        timerWaiting.Enabled = false;
                        hConnect = m.WParam;
                        // Answers the peer directly with our handle so it knows where to send
                        // packets.
                        SendMessage(hConnect, uCallBack, this.Handle, (IntPtr)SPLPWCONNECT.CONNECT_ON);
                    }
                    else if (m.LParam == (IntPtr)SPLPWCONNECT.CONNECT_OFF && hConnect != new IntPtr(0))
                    {
                        // Accepted only while connected; clearing the handle stops later packets
                        // from matching the peer check.
                        hConnect = new IntPtr(0);
                        spApp.DialogShow();

                    }
                }
            }
            else if (m.Msg == WM_COPYDATA)
            {
                //--- unpack data send from messenger	

                CDs = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
                // Zeroing first means a short packet leaves zeros behind, so the name ends at its
                // last byte. With cbData 20, bytes 0 to 19 are copied and the rest stay 0.
                Array.Clear(m_Msg2.StrCust, 0, m_Msg2.StrCust.Length);
                int copyLength = Math.Min(CDs.cbData, m_Msg2.StrCust.Length);
                if (copyLength > 0 && CDs.lpData != IntPtr.Zero)
                {
                    Marshal.Copy(CDs.lpData, m_Msg2.StrCust, 0, copyLength);
                }

                // Each header field is read from a single byte; bytes 1-3, 5-7 and 9-11 are not
                // read.
                m_Msg.Parameter = m_Msg2.StrCust[0];
                m_Msg.Behavior = m_Msg2.StrCust[4];
                m_Msg.Value = m_Msg2.StrCust[8];
                Array.Clear(m_Msg.StrCust, 0, m_Msg.StrCust.Length);
                // Reads one byte per character from offset 12 until a zero byte or 256 characters.
                // x ends at 12 plus the length: bytes 'A','B',0 leave x at 14.
                int x = 12;
                for (int j = 0; j < 256; j++)
                {
                    if (m_Msg2.StrCust[x] == 0) { break; }
                    m_Msg.StrCust[j] = (char)m_Msg2.StrCust[x++];

                }
                StringBuilder customName = new StringBuilder();
               
                // Append takes only the x - 12 chars read, so "Movie" is stored as "Movie".
                customName.Append(m_Msg.StrCust, 0, x - 12);


                //--------------------handle for data from sp-
                if ((m.WParam == hConnect) && (CDs.dwData == (UIntPtr)uCallBack))
                {
                    // Reached only for packets whose WParam is the connected peer and whose dwData
                    // carries uCallBack; all other packets are decoded and then dropped.
                    int value;
                    switch (m_Msg.Behavior)
                    {
                        
                        // Parameters 1 to 6 map to the six Choices, and the value byte becomes
                        // ChosenIndex. Other parameters are ignored. The Choices exist only after
                        // InitChoice has run.
                        case (uint)SPLPWBEHAVIOR.SPBEHAVIOR_SET:
                            {
                                switch (m_Msg.Parameter)
                                {
                                    case 1: { spApp.SPPower.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                    case 2: { spApp.SPDemo.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                    case 3: { spApp.SPType.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                    case 4: { spApp.SPPhoto.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                    case 5: { spApp.SPVideo.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                    case 6: { spApp.SPGame.ChosenIndex = (int)m_Msg.Value; }
                                        break;
                                }

                            }
                            break;
                        // Replies with a SET packet for the same parameter carrying the current
                        // index. An unknown parameter is answered with value 0.
                        case (uint)SPLPWBEHAVIOR.SPBEHAVIOR_GET:
                            {
                                value = 0;
                                switch (m_Msg.Parameter)
                                {
                                    case 1: { value = spApp.SPPower.ChosenIndex; }
                                        break;
                                    case 2: { value = spApp.SPDemo.ChosenIndex; }
                                        break;
                                    case 3: { value = spApp.SPType.ChosenIndex; }
                                        break;
                                    case 4: { value = spApp.SPPhoto.ChosenIndex; }
                                        break;
                                    case 5: { value = spApp.SPVideo.ChosenIndex; }
                                        break;
                                    case 6: { value = spApp.SPGame.ChosenIndex; }
                                        break;
                                }
                                SendingMsg(m_Msg.Parameter, (uint)SPLPWBEHAVIOR.SPBEHAVIOR_SET, (uint)value, "");
                            }
                            break;
                        // Stores a custom name in StrCustomer. InitChoice reads these only once,
                        // so a name that arrives later does not change the option lists.
                        case (uint)SPLPWBEHAVIOR.SPBEHAVIOR_SETName:
                            {
                                   switch (m_Msg.Parameter)
                                   {
                                       case 4: {
                                                if (m_Msg.Value == 0) StrCustomer[0] = customName.ToString();
                                                else StrCustomer[1] = customName.ToString();
                                             }
                                           break;
                                       case 5: {
                                                if (m_Msg.Value == 0) StrCustomer[2] = customName.ToString();
                                                else StrCustomer[3] = customName.ToString();
                                              }
                                           break;
                                       case 6: {
                                                if (m_Msg.Value == 0) StrCustomer[4] = customName.ToString();
                                                else StrCustomer[5] = customName.ToString();
                                              }
                                           break;
                                       default:
                                           break;
                                   }

                            }
                            break;

                    default:
                            break;
                    }
                }

            }
            else
            {
                // Only messages other than uCallBack and WM_COPYDATA reach the default handling.
                base.WndProc(ref m);
            }

        }

        /// <summary>
        /// Must run before any SendingMsg. It sets uCallBack, and the peer's reply to this
        /// broadcast is what sets hConnect in WndProc.
        /// </summary>
        public void InitPrivateMsg()
        {
            uCallBack = RegisterWindowMessage("WM_SPLENDID_BRIRONIX");		// Register private window message
            SendMessage(HWND_BROADCAST, uCallBack, this.Handle, (IntPtr)SPLPWCONNECT.CONNECT_ON);

        }

        /// <summary>
        /// Broadcasts a disconnect with our handle so the peer can drop this connection.
        /// </summary>
        public void DestroyMsg()
        {
            //Connect : Off
            SendMessage(HWND_BROADCAST, uCallBack, this.Handle, (IntPtr)SPLPWCONNECT.CONNECT_OFF);

        }


        /// <summary>
        /// Builds a 268-byte packet, copies it and a COPYDATASTRUCT into unmanaged memory, and
        /// sends it with WM_COPYDATA to hConnect. SendMessage returns only after the receiver has
        /// handled the message, so both blocks can be freed right after it. Only the low byte of
        /// p1, p2 and p3 is written: 300 becomes 44.
        /// </summary>
        public void SendingMsg(uint p1, uint p2, uint p3, string p4)
        {

            int dataSize = 268;
            IntPtr lpData = Marshal.AllocCoTaskMem(dataSize);
            IntPtr lpCDs = Marshal.AllocCoTaskMem(Marshal.SizeOf(CDs));

            //The message details will be passed in the dwData and lpData members of the COPYDATASTRUCT structure.
            CDs.dwData = (UIntPtr)uCallBack;

            CDs.cbData = dataSize;
            CDs.lpData = lpData;

            m_Msg.Parameter = p1;
            m_Msg.Behavior = p2;
            m_Msg.Value = p3;
            int j;
            // Clears the whole buffer so no bytes from the previous packet remain after the name.
            for (j = 0; j < 268; j++)
            {
                m_Msg2.StrCust[j] = 0;
            }
            m_Msg2.StrCust[0] = (Byte)p1;
            m_Msg2.StrCust[4] = (Byte)p2;
            m_Msg2.StrCust[8] = (Byte)p3;
            // Each character of p4 is cut to one byte and written from offset 12. An empty string
            // leaves the name area all zeros.
            if (p4.Length != 0)
            {
                int i = 12;
                for (j = 0; j < p4.Length; j++)
                {
                    m_Msg2.StrCust[i++] = (Byte)p4[j];
                }
            }
            Marshal.Copy(m_Msg2.StrCust, 0, lpData, 268);
            Marshal.StructureToPtr(CDs, lpCDs, true);

            // The sender handle goes in WParam, which is what the peer check in WndProc compares
            // on the other side.
            SendMessage(hConnect, WM_COPYDATA, this.Handle, lpCDs);

            Marshal.FreeCoTaskMem(lpData);
            Marshal.FreeCoTaskMem(lpCDs);


        }


    }

/// <summary>
/// ModelItem handed to the menu markup as "Application". It owns the six Choices and the SpMain
/// messaging window, and it sends the requests and closing events.
/// </summary>
public class Application : ModelItem
    {
		
		#region define Private Params
		
        private string appName;
        private SpMain mySpMain;

        public Choice SPPower;
        public Choice SPDemo;
        public Choice SPType;
        public Choice SPPhoto;
        public Choice SPVideo;
        public Choice SPGame;
        #endregion
        #region define Public Params
        public string AppName
        {
            get { return appName; }
            set { appName = value; }

        }
        #endregion
		
        /// <summary>
        /// Each constructor overwrites it, so it always refers to the most recently created
        /// Application.
        /// </summary>
        private static Application singleApplicationInstance;
        private AddInHost host;
        private HistoryOrientedPageSession session;


        /// <summary>
        /// With a null session, GoToMenu, DialogShow, CloseSP, SaveSetting and ChangeSetting all do
        /// nothing.
        /// </summary>
        public Application()
            : this(null, null)
        {
        }

        public Application(HistoryOrientedPageSession session, AddInHost host)
        {
            this.session = session;
            this.host = host;
            
            mySpMain = new SpMain(this);

            singleApplicationInstance = this;

        }

        /// <summary>
        /// Returns null when there is no host.
        /// </summary>
        public MediaCenterEnvironment MediaCenterEnvironment
        {
            get
            {
                if (host == null)
                {
                    return null;
                }
                else
                {
                    return host.MediaCenterEnvironment;
                }
            }
        }




        /// <summary>
        /// Connects, asks for names, builds the Choices, asks for values, then opens the menu page.
        /// </summary>
        public void GoToMenu()
        {
			Dictionary<String, Object> data = new Dictionary<String, Object>();
            data["Application"] = this;
            if (session != null)
            {
                uint i = 0;
                mySpMain.InitPrivateMsg();
                // Parameters 4, 5 and 6, each with value 0 and 1: six name requests that fill
                // StrCustomer through SETName replies.
                for (i = 4; i < 7; i++)
                {
                    mySpMain.SendingMsg(i, (uint)SpMain.SPLPWBEHAVIOR.SPBEHAVIOR_GETName, 0, "");
                    mySpMain.SendingMsg(i, (uint)SpMain.SPLPWBEHAVIOR.SPBEHAVIOR_GETName, 1, "");
                }
                // InitChoice copies StrCustomer into the option lists, so the name requests
                // (parameters 4 to 6, GETName, slots 0 and 1) must go out first. Value requests
                // (GET) must come after, because an incoming SET writes ChosenIndex on the
                // Choice objects that InitChoice creates.
                InitChoice();
                // Parameters 1 to 6: one value request per Choice, answered with SET packets.
                for (i = 1; i < 7; i++)
                {
                    mySpMain.SendingMsg(i, (uint)SpMain.SPLPWBEHAVIOR.SPBEHAVIOR_GET, 0, "");
                }
                // The markup page receives this object under the key "Application".
                session.GoToPage("resx://Splendid/Splendid.Resources/Menu", data);
               
            }
        }

        /// <summary>
        /// Used on connect timeout and on disconnect. It opens an OK dialog with the resource text
        /// and caption, then closes the application right away without waiting for the callback.
        /// </summary>
        public void DialogShow()
        {
            int counterButton = -1;
            bool cancelOnButtonPress = true;
            object[] buttons = new object[] { DialogButtons.Ok };

            if (session != null)
            {
                MediaCenterEnvironment.Dialog(Resources.DialogText, Resources.DialogCap, buttons, counterButton, cancelOnButtonPress, null, new DialogClosedCallback(DialogClosedDelegate));
         
                host.ApplicationContext.CloseApplication();
            }
           
        }

        /// <summary>
        /// Takes no action when the dialog closes.
        /// </summary>
        private static void DialogClosedDelegate(Microsoft.MediaCenter.DialogResult dialogResult)
        {
        }

        /// <summary>
        /// Tells the peer the changes are cancelled, disconnects, then closes.
        /// </summary>
        public void CloseSP()
        {
            if (session != null)
            {
                // The CANCEL event (parameter 0, behavior SET) comes first, then the
                // disconnect broadcast, then the close.
                mySpMain.SendingMsg(0, (uint)SpMain.SPLPWBEHAVIOR.SPBEHAVIOR_SET, (uint)SpMain.SPLPWEVENT.SPEVENT_CANCEL, "");
                mySpMain.DestroyMsg();
                host.ApplicationContext.CloseApplication();
                
            }
        }

        public void SaveSetting()
        {
            if (session != null)
            {
                // Same sequence as CloseSP, but with the OK event.
                mySpMain.SendingMsg(0, (uint)SpMain.SPLPWBEHAVIOR.SPBEHAVIOR_SET, (uint)SpMain.SPLPWEVENT.SPEVENT_OK, "");
                mySpMain.DestroyMsg();
                host.ApplicationContext.CloseApplication();
            }
        }

        /// <summary>
        /// Casts wrap negative ints, and SendingMsg keeps only the low byte, so -1 is sent as 255.
        /// The name bytes carry "abc".
        /// </summary>
        public void ChangeSetting(int v1, int v2, int v3)
        {
            if (session != null)
            {
                mySpMain.SendingMsg((uint)v1, (uint)v2, (uint)v3, "abc");
            }
        }

        /// <summary>
        /// Option index 3 and 4 of Photo, Video and Game hold the custom names from StrCustomer, so
        /// a ChosenIndex of 3 or 4 selects them. The names are whatever had arrived when this runs.
        /// </summary>
        private void InitChoice()
        {
            SPPower = new Choice(Owner, "SP Power");
            ArrayListDataSet options = new ArrayListDataSet(Owner);
            options.Add("OFF     ");
            options.Add("ON");
            SPPower.Options = options;

            // SPDemo reuses the same OFF/ON list object as SPPower.
            SPDemo = new Choice(Owner, "SP Demo");
            SPDemo.Options = options;


            SPType = new Choice(Owner, "SP Type");
            options = new ArrayListDataSet(Owner);
            options.Add("LCD TV");
            options.Add("PC Moniter");
            SPType.Options = options;

            SPPhoto = new Choice(Owner, "SP Photo");
            options = new ArrayListDataSet(Owner);
            options.Add("OFF");
            options.Add("Nature");
            options.Add("Vivid");
            options.Add(mySpMain.StrCustomer[0]);
		    options.Add(mySpMain.StrCustomer[1]);  
            SPPhoto.Options = options;


            SPVideo = new Choice(Owner, "SP Video");
            options = new ArrayListDataSet(Owner);
            options.Add("OFF");
            options.Add("Action Movie");
            options.Add("Theater Movie");
            options.Add(mySpMain.StrCustomer[2]);
		    options.Add(mySpMain.StrCustomer[3]);  
            SPVideo.Options = options;


            SPGame = new Choice(Owner, "SP Game");
            options = new ArrayListDataSet(Owner);
            options.Add("OFF");
            options.Add("FPS Games");
            options.Add("RPG/RTS Games");
            options.Add(mySpMain.StrCustomer[4]);
		    options.Add(mySpMain.StrCustomer[5]);  
            SPGame.Options = options;
        }

        /// <summary>
        /// These getters return null until InitChoice has run.
        /// </summary>
        public Choice InitSPPower
        {
            get { return SPPower; }
        }
        public Choice InitSPDemo
        {
            get { return SPDemo; }
        }
        public Choice InitSPType
        {
            get { return SPType; }
        }
        public Choice InitSPPhoto
        {
            get { return SPPhoto; }
        }
        public Choice InitSPVideo
        {
            get { return SPVideo; }
        }
        public Choice InitSPGame
        {
            get { return SPGame; }
        }



    }
}
