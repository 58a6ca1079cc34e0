using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.MediaCenter.Hosting;
using Splendid;
using SplendidService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Splendid.Tests
{
    public class LaunchTests
    {
        const string Menu = "resx://Splendid/Splendid.Resources/Menu";

        [Fact]
        public void WithoutServiceOpensMenuThenDialogAndCloseAfterTheWait()
        {
            AddInHost host = new AddInHost();
            IAddInModule addIn = Example.Program.Launch(host);

            Page page = HistoryOrientedPageSession.CurrentPage;
            Assert.Equal(Menu, page.Source);
            Assert.StartsWith("<Mcml", System.Text.Encoding.UTF8.GetString(page.Markup));
            Application application = Assert.IsType<Application>(page.Data["Application"]);
            Assert.Equal("Splendid", application.AppName);
            Assert.Equal(new object[] { "OFF     ", "ON" }, application.InitSPPower.Options.Cast<object>());
            Assert.Same(application.InitSPPower.Options, application.InitSPDemo.Options);
            Assert.Equal(new object[] { "LCD TV", "PC Moniter" }, application.InitSPType.Options.Cast<object>());
            Assert.Equal(new object[] { "OFF", "Nature", "Vivid", null, null }, application.InitSPPhoto.Options.Cast<object>());
            Assert.Equal(new object[] { "OFF", "Action Movie", "Theater Movie", null, null }, application.InitSPVideo.Options.Cast<object>());
            Assert.Equal(new object[] { "OFF", "FPS Games", "RPG/RTS Games", null, null }, application.InitSPGame.Options.Cast<object>());

            // With no service answering, the add-in closes itself after its 3 s wait, so it is
            // still open after 2.5 s of pumping and closed within the next 2.5 s. The wait's end
            // only runs inside DoEvents, so the dialog is shown from this thread.
            Assert.False(Pump(host.ApplicationContext.Closed, 2500));
            Assert.True(Pump(host.ApplicationContext.Closed, 2500));
            Assert.Equal("Exit Application", host.MediaCenterEnvironment.DialogCaption);
            Assert.Equal("To apply this setting .", host.MediaCenterEnvironment.DialogText);
            Assert.Same(Thread.CurrentThread, host.MediaCenterEnvironment.DialogThread);
            addIn.Uninitialize();
        }

        [Fact]
        public void ServiceAnswerAfterTheWaitRanOutButBeforeItsEventRanKeepsTheAddInOpen()
        {
            AddInHost host = new AddInHost();
            IAddInModule addIn = Example.Program.Launch(host);
            Application application = (Application)HistoryOrientedPageSession.CurrentPage.Data["Application"];
            SpMain spMain = SpMainOf(application);

            // The wait runs out while this thread is busy, so its event waits for this thread.
            Thread.Sleep(3500);
            // A fresh Guid names a settings file that does not exist, so the service starts with
            // every value 0 and no names. After the sleep, the wait has run out but its event is
            // still queued for this thread.
            using (ServiceWindow service = new ServiceWindow(Guid.NewGuid().ToString()))
            {
                // The test announces the service itself; the add-in's reply reaches the service
                // with lParam zero, which makes that window the connected add-in.
                SpMain.SendMessage(spMain.Handle, SpMain.RegisterWindowMessage("WM_SPLENDID_BRIRONIX"), service.Handle, IntPtr.Zero);
                Assert.Equal(spMain.Handle, service.AddIn);

                // Pumping now runs the queued event, but since the service has answered, the
                // add-in neither closes nor shows a dialog.
                Assert.False(Pump(host.ApplicationContext.Closed, 500));
                Assert.Null(host.MediaCenterEnvironment.DialogCaption);
            }
            addIn.Uninitialize();
        }

        [Fact]
        public void PageWithoutHistory()
        {
            SplendidAddIn.SPAddInPageSession session = new SplendidAddIn.SPAddInPageSession();
            Dictionary<string, object> data = new Dictionary<string, object>();

            // This loads the page and sets CurrentPage with the same data dictionary, as GoToPage
            // does, but adds nothing to History.
            session.GoToPageWithoutHistory(Menu, data, null);

            Assert.Equal(Menu, HistoryOrientedPageSession.CurrentPage.Source);
            Assert.Same(data, HistoryOrientedPageSession.CurrentPage.Data);
            Assert.Empty(session.History);
        }

        /// <summary>The window through which application talks to the service.</summary>
        internal static SpMain SpMainOf(Application application)
        {
            // The field is private. If it is renamed, GetField returns null and the call throws
            // NullReferenceException.
            return (SpMain)typeof(Application).GetField("mySpMain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(application);
        }

        /// <summary>Runs this thread's window messages, as the host's application thread does, until done is set or ms have passed.</summary>
        internal static bool Pump(WaitHandle done, int ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Waiting up to 10 ms between DoEvents calls keeps messages flowing. The result is
            // whether done is set at the end, so a timeout gives false.
            while (!done.WaitOne(10) && watch.ElapsedMilliseconds < ms)
            {
                System.Windows.Forms.Application.DoEvents();
            }
            return done.WaitOne(0);
        }
    }
}
