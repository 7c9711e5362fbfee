// Stand-in for the Universal Deep Linking plug-in (ImaginationOverflow.UniversalDeepLinking): the
// manager that raises LinkActivated for a deep link given to the program. A link on the command line, or
// Activate(url), is how a link arrives from outside; an activation made before anyone listens is kept and
// raised to the first listener, so a link the program was started with is not lost.
using System;
using System.Collections.Generic;

namespace ImaginationOverflow.UniversalDeepLinking
{
    public delegate void LinkActivationHandler(LinkActivation s);

    public class LinkActivation
    {
        public LinkActivation(string uri)
        {
            Uri = uri;
            QueryString = new Dictionary<string, string>();
            int start = uri.IndexOf('?');
            RawQueryString = start < 0 ? "" : uri.Substring(start + 1);
            foreach (string pair in RawQueryString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string key = System.Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                QueryString[key] = equals < 0 ? "" : System.Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
        }

        public string Uri { get; private set; }
        public string RawQueryString { get; private set; }
        public Dictionary<string, string> QueryString { get; private set; }
    }

    public class DeepLinkManager
    {
        private static DeepLinkManager s_instance;
        private LinkActivationHandler m_linkActivated;
        private LinkActivation m_pending;

        public static DeepLinkManager Instance
        {
            get { return s_instance ?? (s_instance = new DeepLinkManager()); }
        }

        // As on the desktop, a link the program was started with is one of its command-line arguments
        // (a URI of the app's own scheme, not a web or file address).
        private DeepLinkManager()
        {
            foreach (string arg in Environment.GetCommandLineArgs())
            {
                System.Uri uri;
                if (System.Uri.TryCreate(arg, UriKind.Absolute, out uri) && uri.Scheme != "http" && uri.Scheme != "https" && uri.Scheme != "file")
                {
                    m_pending = new LinkActivation(arg);
                }
            }
        }

        public event LinkActivationHandler LinkActivated
        {
            add
            {
                m_linkActivated += value;
                LinkActivation pending = m_pending;
                m_pending = null;
                if (pending != null)
                {
                    value(pending);
                }
            }
            remove
            {
                m_linkActivated -= value;
            }
        }

        public void ManuallyTriggerDeepLink(string url)
        {
            Activate(url);
        }

        public void Activate(string url)
        {
            LinkActivation activation = new LinkActivation(url);
            if (m_linkActivated == null)
            {
                m_pending = activation;
                return;
            }
            m_linkActivated(activation);
        }
    }
}
