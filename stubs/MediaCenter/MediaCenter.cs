// Stand-in for the Media Center add-in API (Microsoft.MediaCenter, .Hosting and .UI), which can't
// be had outside Windows Media Center. It holds only the members Splendid calls. As a host it
// renders nothing: it keeps what it is given (the page opened with its data, the dialog shown,
// that the add-in was closed) where the example and the tests can read it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace Microsoft.MediaCenter
{
    [Flags]
    public enum DialogButtons
    {
        Ok = 1
    }

    public enum DialogResult
    {
    }

    public delegate void DialogClosedCallback(DialogResult result);

    public class MediaCenterEnvironment
    {
        public string DialogCaption { get; private set; }
        public string DialogText { get; private set; }

        /// <summary>The thread the dialog was shown from: the host takes it on the add-in's application thread.</summary>
        public Thread DialogThread { get; private set; }

        /// <summary>Shows the dialog: keeps its caption, text and thread. Nobody closes it here, so the callback is not called.</summary>
        public void Dialog(string text, string caption, IEnumerable buttons, int timeout, bool cancelOnButtonPress, string imagePath, DialogClosedCallback callback)
        {
            DialogCaption = caption;
            DialogText = text;
            DialogThread = Thread.CurrentThread;
        }
    }
}

namespace Microsoft.MediaCenter.Hosting
{
    public interface IAddInModule
    {
        void Initialize(Dictionary<string, object> appInfo, Dictionary<string, object> entryPointInfo);
        void Uninitialize();
    }

    public interface IAddInEntryPoint
    {
        void Launch(AddInHost host);
    }

    public class AddInHost
    {
        public AddInHost()
        {
            MediaCenterEnvironment = new MediaCenterEnvironment();
            ApplicationContext = new ApplicationContext();
        }

        public MediaCenterEnvironment MediaCenterEnvironment { get; private set; }
        public ApplicationContext ApplicationContext { get; private set; }
    }

    public class ApplicationContext
    {
        /// <summary>Set once the add-in has closed itself.</summary>
        public readonly ManualResetEvent Closed = new ManualResetEvent(false);

        public void CloseApplication()
        {
            Closed.Set();
        }
    }

    /// <summary>A page as the host holds it: where it came from, its markup and its data.</summary>
    public class Page
    {
        public string Source;
        public byte[] Markup;
        public IDictionary<string, object> Data;
    }

    public class HistoryOrientedPageSession
    {
        /// <summary>The page the host shows now, whichever session loaded it.</summary>
        public static Page CurrentPage { get; private set; }

        /// <summary>The sources of the pages gone to, oldest first.</summary>
        public readonly List<string> History = new List<string>();

        public void GoToPage(string source, IDictionary<string, object> sourceData)
        {
            LoadPage(source, sourceData, null);
            History.Add(source);
        }

        /// <summary>
        /// Loads resx://Assembly/BaseName/Name: the resource Name of the resources BaseName in the
        /// assembly Assembly. Throws when there is no such page.
        /// </summary>
        protected void LoadPage(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
        {
            string[] parts = source.Split('/');
            if (parts.Length != 5 || parts[0] != "resx:" || parts[1] != "")
            {
                throw new ArgumentException("not a resx:// page: " + source);
            }
            ResourceManager resources = new ResourceManager(parts[3], Assembly.Load(parts[2]));
            byte[] markup = resources.GetObject(parts[4]) as byte[];
            if (markup == null)
            {
                throw new ArgumentException("no page at " + source);
            }
            CurrentPage = new Page { Source = source, Markup = markup, Data = sourceData };
        }
    }
}

namespace Microsoft.MediaCenter.UI
{
    public class ModelItem
    {
        public ModelItem()
        {
        }

        public ModelItem(ModelItem owner)
        {
            Owner = owner;
        }

        public ModelItem Owner { get; private set; }
    }

    public class Choice : ModelItem
    {
        public Choice(ModelItem owner, string description)
            : base(owner)
        {
            Description = description;
        }

        public string Description { get; private set; }
        public IList Options { get; set; }
        public int ChosenIndex { get; set; }
    }

    public class ArrayListDataSet : ArrayList
    {
        public ArrayListDataSet(ModelItem owner)
        {
        }
    }
}
