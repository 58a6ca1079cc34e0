using System.Collections.Generic;
using System.Linq;
using Microsoft.MediaCenter.Hosting;
using Splendid;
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

            Assert.False(host.ApplicationContext.Closed.WaitOne(2500));
            Assert.True(host.ApplicationContext.Closed.WaitOne(2500));
            Assert.Equal("Exit Application", host.MediaCenterEnvironment.DialogCaption);
            Assert.Equal("To apply this setting .", host.MediaCenterEnvironment.DialogText);
            addIn.Uninitialize();
        }

        [Fact]
        public void PageWithoutHistory()
        {
            SplendidAddIn.SPAddInPageSession session = new SplendidAddIn.SPAddInPageSession();
            Dictionary<string, object> data = new Dictionary<string, object>();

            session.GoToPageWithoutHistory(Menu, data, null);

            Assert.Equal(Menu, HistoryOrientedPageSession.CurrentPage.Source);
            Assert.Same(data, HistoryOrientedPageSession.CurrentPage.Data);
            Assert.Empty(session.History);
        }
    }
}
