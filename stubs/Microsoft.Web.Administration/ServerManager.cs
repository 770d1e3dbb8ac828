// Stand-in for IIS's Microsoft.Web.Administration, which comes with IIS and is not served by any
// registry: only the members that this project calls. The web sites and their states are kept in
// the XML file named by the environment variable IIS_SITES_FILE, for example
//   <sites><site name="Default Web Site" state="Started" /></sites>
// Without that variable or file there are no sites.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager : IDisposable
    {
        public ServerManager()
        {
            Sites = new List<Site>();
            string sitesFile = Environment.GetEnvironmentVariable("IIS_SITES_FILE");
            if (!string.IsNullOrEmpty(sitesFile) && File.Exists(sitesFile))
            {
                Sites.AddRange(XDocument.Load(sitesFile).Root.Elements("site")
                    .Select(element => new Site(sitesFile, (string)element.Attribute("name"))));
            }
        }

        public List<Site> Sites { get; private set; }

        /// <summary>Holds no handle here: each state is read from and written to the sites file at once.</summary>
        public void Dispose()
        {
        }
    }

    public class Site
    {
        private readonly string sitesFile;

        internal Site(string sitesFile, string name)
        {
            this.sitesFile = sitesFile;
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>The state recorded in the sites file; Unknown when it names none.</summary>
        public ObjectState State
        {
            get
            {
                ObjectState state;
                return Enum.TryParse((string)Element(XDocument.Load(sitesFile)).Attribute("state"), out state) ? state : ObjectState.Unknown;
            }
        }

        public ObjectState Start()
        {
            return SetState(ObjectState.Started);
        }

        public ObjectState Stop()
        {
            return SetState(ObjectState.Stopped);
        }

        private ObjectState SetState(ObjectState state)
        {
            XDocument document = XDocument.Load(sitesFile);
            Element(document).SetAttributeValue("state", state);
            document.Save(sitesFile);
            return state;
        }

        private XElement Element(XDocument document)
        {
            return document.Root.Elements("site").First(element => (string)element.Attribute("name") == Name);
        }
    }
}
