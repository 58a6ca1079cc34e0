/*
 * Serves as the entry point Media Center uses for the add-in. Initialize stores the "context"
 * entry as the app name. Launch creates a page session and an Application that shares the host,
 * then calls GoToMenu, which starts the service connection and opens the menu page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.MediaCenter.Hosting;
using Microsoft.MediaCenter.UI;



namespace Splendid
{
    public class SplendidAddIn : IAddInModule, IAddInEntryPoint
    {
        string appName;

        /// <summary>
        /// A static field that each Launch replaces with a new session.
        /// </summary>
        static HistoryOrientedPageSession s_session;


        public void Initialize(Dictionary<String, Object> appInfo, Dictionary<String, Object> entryPointInfo)
        {
            // The indexer throws if "context" is missing; "as" gives null if the entry is not a
            // string.
            this.appName = entryPointInfo["context"] as string;
        }

        public void Uninitialize()
        {
        }

        public void Launch(AddInHost host)
        {
            s_session = new HistoryOrientedPageSession();
          
            Application app = new Application(s_session, host);
            app.AppName = this.appName;
 
            app.GoToMenu();

        }

        public class SPAddInPageSession : HistoryOrientedPageSession
        {
            /// <summary>
            /// Makes the protected LoadPage callable from outside the session.
            /// </summary>
            public void GoToPageWithoutHistory(string source, IDictionary<string, object> sourceData, IDictionary<string, object> uiProperties)
            {
                LoadPage(source, sourceData, uiProperties);
            }
        }

    }

}
