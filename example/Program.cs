// Does Media Center's part for Splendid, and no more: reads the registration, creates the add-in,
// calls Initialize and Launch, prints the page opened with its six settings, then takes the Menu
// page's actions from standard input, one a line, on the thread that launched it. Uninitialize
// comes when the add-in has closed, or when input has ended and the add-in has not closed itself
// within 5 s. The optional first argument is a settings file: the Splendid service stand-in is
// started on it before the add-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;
using Splendid;
using SplendidService;

namespace Example
{
    public static class Program
    {
        static void Main(string[] args)
        {
            ServiceWindow service = args.Length > 0 ? new ServiceWindow(args[0]) : null;
            AddInHost host = new AddInHost();
            IAddInModule addIn = Launch(host);

            Page page = HistoryOrientedPageSession.CurrentPage;
            Application application = (Application)page.Data["Application"];
            Choice[] settings = { application.InitSPPower, application.InitSPDemo, application.InitSPType, application.InitSPPhoto, application.InitSPVideo, application.InitSPGame };
            Console.WriteLine("page {0}: {1}", page.Source, application.AppName);
            for (int n = 0; n < settings.Length; n++)
            {
                IEnumerable<string> options = settings[n].Options.Cast<string>().Select(o => o ?? "(none)");
                Console.WriteLine("{0} {1}: {2} [chosen {3}]", n + 1, settings[n].Description, string.Join(" | ", options), settings[n].ChosenIndex);
            }

            BlockingCollection<string> lines = new BlockingCollection<string>();
            Thread input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            });
            input.IsBackground = true;
            input.Start();

            // This thread is the add-in's application thread: it takes the page's actions and runs
            // the add-in window's messages, the end of the 3 s wait among them.
            WaitHandle closed = host.ApplicationContext.Closed;
            Stopwatch sinceInputEnded = new Stopwatch();
            while (!closed.WaitOne(0) && sinceInputEnded.ElapsedMilliseconds < 5000)
            {
                System.Windows.Forms.Application.DoEvents();
                string line;
                if (lines.TryTake(out line, 20))
                {
                    Act(application, settings, line.Trim());
                }
                else if (lines.IsCompleted)
                {
                    sinceInputEnded.Start();
                }
            }
            if (host.MediaCenterEnvironment.DialogCaption != null)
            {
                Console.WriteLine("dialog {0}: {1}", host.MediaCenterEnvironment.DialogCaption, host.MediaCenterEnvironment.DialogText);
            }
            Console.WriteLine(closed.WaitOne(0) ? "add-in closed" : "add-in still open");
            addIn.Uninitialize();
            if (service != null)
            {
                service.Dispose();
            }
        }

        /// <summary>Registration -> add-in -> Initialize -> Launch, as Media Center does it.</summary>
        public static IAddInModule Launch(AddInHost host)
        {
            XElement entryPoint = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Registration.xml")).Root.Element("entrypoint");
            Dictionary<string, object> entryPointInfo = Attributes(entryPoint);
            IAddInModule addIn = (IAddInModule)Activator.CreateInstance(Type.GetType((string)entryPointInfo["addin"], true));
            addIn.Initialize(Attributes(entryPoint.Parent), entryPointInfo);
            ((IAddInEntryPoint)addIn).Launch(host);
            return addIn;
        }

        static Dictionary<string, object> Attributes(XElement element)
        {
            return element.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
        }

        /// <summary>One action of the Menu page: "N I" steps setting N to option I, "save", "cancel".</summary>
        static void Act(Application application, Choice[] settings, string line)
        {
            string[] words = line.Split(' ');
            int n, index;
            if (line == "save")
            {
                application.SaveSetting();
            }
            else if (line == "cancel")
            {
                application.CloseSP();
            }
            else if (words.Length == 2 && int.TryParse(words[0], out n) && n >= 1 && n <= 6
                && int.TryParse(words[1], out index) && index >= 0 && index < settings[n - 1].Options.Count)
            {
                settings[n - 1].ChosenIndex = index;
                application.ChangeSetting(n, 1, index);
            }
            else
            {
                Console.WriteLine("usage: N I (step setting N, 1-6, to option I) | save | cancel");
            }
        }
    }
}
