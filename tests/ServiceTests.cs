using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.MediaCenter.Hosting;
using SplendidService;
using Xunit;

namespace Splendid.Tests
{
    /// <summary>Each test launches the add-in as the example does, with the service stand-in running.</summary>
    public class ServiceTests : IDisposable
    {
        readonly string path = Path.GetTempFileName();
        readonly ServiceWindow service;
        readonly AddInHost host = new AddInHost();
        readonly Application application;

        public ServiceTests()
        {
            File.WriteAllLines(path, new[] { "1=1", "2=1", "3=1", "4=4", "5=3", "6=2", "4.0=Portrait", "4.1=Landscape", "5.1=Cartoon", "6.0=Racing" });
            service = new ServiceWindow(path);
            Example.Program.Launch(host);
            application = (Application)HistoryOrientedPageSession.CurrentPage.Data["Application"];
        }

        public void Dispose()
        {
            service.Dispose();
            File.Delete(path);
        }

        [Fact]
        public void LaunchTakesTheServiceNamesAndValuesAndStaysOpen()
        {
            // Name key p.s fills option 3+s of setting p: 4.0 and 4.1 give photo options 3 and 4,
            // 5.1 gives video option 4, and 6.0 gives game option 3. Slots the file lacks stay
            // null.
            Assert.Equal("Portrait", (string)application.InitSPPhoto.Options[3]);
            Assert.Equal("Landscape", (string)application.InitSPPhoto.Options[4]);
            Assert.Null(application.InitSPVideo.Options[3]);
            Assert.Equal("Cartoon", (string)application.InitSPVideo.Options[4]);
            Assert.Equal("Racing", (string)application.InitSPGame.Options[3]);
            Assert.Null(application.InitSPGame.Options[4]);
            Assert.Equal(new[] { 1, 1, 1, 4, 3, 2 }, new[] { application.InitSPPower.ChosenIndex, application.InitSPDemo.ChosenIndex, application.InitSPType.ChosenIndex, application.InitSPPhoto.ChosenIndex, application.InitSPVideo.ChosenIndex, application.InitSPGame.ChosenIndex });

            // With the service connected, the add-in is still open after 3.5 s, past the 3 s wait
            // that closes it without one.
            Assert.False(LaunchTests.Pump(host.ApplicationContext.Closed, 3500));
            Assert.Null(host.MediaCenterEnvironment.DialogCaption);
        }

        [Fact]
        public void ChangeSettingReachesTheService()
        {
            application.ChangeSetting(5, 1, 4);

            Assert.Equal(4, service.Value(5));
        }

        [Fact]
        public void SaveKeepsTheValuesWritesTheFileAndCloses()
        {
            // On save, the service gets parameter 0 with value 1 and writes 4=2 to the file; the
            // add-in then disconnects, which zeroes service.AddIn, and closes itself.
            application.ChangeSetting(4, 1, 2);
            application.SaveSetting();

            Assert.Contains("4=2", File.ReadAllLines(path));
            Assert.Equal(2, service.Value(4));
            Assert.Equal(IntPtr.Zero, service.AddIn);
            Assert.True(host.ApplicationContext.Closed.WaitOne(0));
        }

        [Fact]
        public void CancelRestoresTheValuesAndCloses()
        {
            // On cancel, parameter 0 with value 0 puts back the values copied at connection, so 4
            // returns to 4; the file is not written.
            application.ChangeSetting(4, 1, 2);
            application.CloseSP();

            Assert.Equal(4, service.Value(4));
            Assert.Contains("4=4", File.ReadAllLines(path));
            Assert.Equal(IntPtr.Zero, service.AddIn);
            Assert.True(host.ApplicationContext.Closed.WaitOne(0));
        }

        [Fact]
        public void ServiceRequestsWhileOpen()
        {
            // Get gives the add-in's SET reply or -1 without one; parameter 9 gets a reply of 0.
            Assert.Equal(4, service.Get(4));
            Assert.Equal(0, service.Get(9));

            service.Set(5, 2);
            Assert.Equal(2, application.InitSPVideo.ChosenIndex);

            service.SetName(6, 1, "Strategy");
            Assert.Equal("Strategy", LaunchTests.SpMainOf(application).StrCustomer[5]);
        }

        [Fact]
        public void DataFromAnotherWindowOrWithAnotherIdIsDropped()
        {
            uint id = SpMain.RegisterWindowMessage("WM_SPLENDID_BRIRONIX");
            // The first SET comes from a window other than the service, and the second carries a
            // dwData one past the registered id. The add-in drops both, so power stays at 1 until
            // the proper message sets it to 0.
            using (Control other = new Control())
            {
                SendSet(other.Handle, id, 1, 0);
            }
            SendSet(service.Handle, id + 1, 1, 0);
            Assert.Equal(1, application.InitSPPower.ChosenIndex);

            SendSet(service.Handle, id, 1, 0);
            Assert.Equal(0, application.InitSPPower.ChosenIndex);
        }

        [Fact]
        public void ServiceDisconnectShowsTheDialogAndCloses()
        {
            service.Disconnect();

            Assert.Equal("Exit Application", host.MediaCenterEnvironment.DialogCaption);
            Assert.True(host.ApplicationContext.Closed.WaitOne(0));
        }

        /// <summary>Sends the add-in SET (parameter, value) as the window from, with dwData.</summary>
        void SendSet(IntPtr from, uint dwData, byte parameter, byte value)
        {
            byte[] data = new byte[268];
            data[0] = parameter;
            data[4] = 1;
            data[8] = value;
            SpMain.COPYDATASTRUCT cds = new SpMain.COPYDATASTRUCT { dwData = (UIntPtr)dwData, cbData = data.Length, lpData = Marshal.AllocHGlobal(data.Length) };
            IntPtr lpCds = Marshal.AllocHGlobal(Marshal.SizeOf(cds));
            Marshal.Copy(data, 0, cds.lpData, data.Length);
            Marshal.StructureToPtr(cds, lpCds, false);
            SpMain.SendMessage(service.AddIn, SpMain.WM_COPYDATA, from, lpCds);
            Marshal.FreeHGlobal(cds.lpData);
            Marshal.FreeHGlobal(lpCds);
        }
    }
}
