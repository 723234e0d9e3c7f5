using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using log4net;
using MelvoVia.DataModel.Browser;


namespace MelvoVia.DataModel.Wrapper
{
    [DataContract]
    public class Project
    {

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A new project starts with one template that already has its default group and has been
        /// initialised. Deserialization does not run this constructor, so members missing from a
        /// file stay null apart from Urls.
        /// </summary>
        public Project()
        {
            Id = Guid.NewGuid();
            DomainCookiesHandling = DomainCookiesHandling.Default;
            IgnoreCrossDomainFrames = true;
            Urls = new List<string>();
            DataCollectorType = DataCollectorType.Memory;
            OutputSettings = new OutputSettings();
            Schedules = new List<Schedule>();
            Cookies = new List<DomainCookie>();
            this.Template = new Template();
            this.Template.AddDefaultGroup();
            this.Template.Init();
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Template Template { get; set; }

        [DataMember]
        public OutputSettings OutputSettings { get; set; }

        [DataMember]
        public List<Schedule> Schedules { get; set; }

        [DataMember]
        public String StartUrl 
        { 
            get
            {
                return startUrl;
            } 
            // Any non-empty value must parse as an absolute Uri. A bad value is logged and the
            // exception rethrown, leaving the old value in place. Null or empty is stored without
            // a check.
            set 
            {
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        new Uri(value);
                    }
                    catch (Exception ex)
                    {
                        log.Error("Wrong URL: " + value  , ex);
                        throw;
                    }
                }
                startUrl = value;
            } 
        }

        [DataMember]
        public List<string> Urls {
            // A null backing list, as from a project file without Urls, is replaced by a stored
            // empty list, so items added to it are kept.
            get { return urls ?? (urls = new List<string>()); }
            set { urls = value; }
        }

        [DataMember]
        public DomainCookiesHandling DomainCookiesHandling { get; set; }

        [DataMember]
        public bool IgnoreCrossDomainFrames { get; set; }

        [DataMember]
        public List<DomainCookie> Cookies { get; set; }

        [DataMember]
        public DataCollectorType DataCollectorType { get; set; }

        [DataMember]
        public string DataCollectorPlugin { get; set; }

        [DataMember]
        public WebBrowserType WebBrowserType { get; set; }

        public string Host
        { 
            get
            {
                return GetHostNameFromUrl(this.StartUrl);
            }
        }

        /// <summary>
        /// The root comes first, then each descendant whose Id is not yet in the list, which
        /// removes repeats by Id. Distinct then removes any remaining repeats by equality. It
        /// returns an empty list when there is no root template.
        /// </summary>
        public List<Template> GetTemplates()
        {
            List<Template> templates = new List<Template>();
            if (this.Template != null)
            {
                templates.Add(this.Template);
                templates.AddRange(this.Template.GetDescendants().Where(descendant => (!templates.Exists(template => template.Id == descendant.Id))));
            }
            return templates.Distinct().ToList();
        }

        public void Init()
        {
            foreach (var t in this.GetTemplates())
            {
                t.Init();
            }
        }

        /// <summary>
        /// Uses the shared DefaultFieldPrefix, so this overload always returns a numbered name such
        /// as "Field_01".
        /// </summary>
        public string GetUniqueDataTagName()
        {
            return this.GetUniqueDataTagName(DefaultFieldPrefix);
        }

        /// <summary>
        /// Scans every tag in every template. A tag named exactly as the prefix counts as number 1.
        /// Otherwise the text after the prefix is parsed, and unparsable text counts as 0. The
        /// result is the highest number plus one, formatted with at least two digits. Examples:
        /// Field_01 and Field_07 give "Field_08". For a custom prefix "Price" with no matches the
        /// bare "Price" is returned; if "Price" already exists, "Price02" is returned.
        /// </summary>
        public string GetUniqueDataTagName(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) prefix = DefaultFieldPrefix;
            int maxId = 0;
           

            foreach (DataTag dt in this.GetTemplates().SelectMany(t => t.DataGroups).SelectMany(dg => dg.DataTags).ToList())
            {
                // As a side effect, any tag with a null Paths list gets an empty one.
                if (dt.Paths == null) dt.Paths = new List<DocumentTree.PathContainer>();

                if ((dt.FieldName == prefix) && (maxId == 0))
                {
                    maxId = 1;
                    continue;
                }

                if (dt.FieldName.StartsWith(prefix))
                {
                    string fieldNumber = dt.FieldName.Remove(0, prefix.Length);
                    int fieldId = 0;
                    int.TryParse(fieldNumber.Trim(), out fieldId);
                    if (fieldId > maxId)
                    {
                        maxId = fieldId;
                    }
                }
            }
            maxId++;
            if ((maxId == 1) && (prefix != DefaultFieldPrefix))
            {
                return prefix;
            }
            else
            {
                return prefix + maxId.ToString("#00");
            }
        }

        /// <summary>
        /// Replaces cookies by Name alone, whatever their domain: every existing cookie sharing a
        /// name with an incoming one is removed, then all incoming cookies are appended in their
        /// given order.
        /// </summary>
        public void AddCookies(List<DomainCookie> cookies)
        {
            foreach (var cookie in cookies)
            {
                this.Cookies.RemoveAll(c => c.Name == cookie.Name);
            }
            this.Cookies.AddRange(cookies);
        }

        public static string GetHostNameFromUrl(string url)
        {
            string hostName = null;
            if (url != null)
            {
                try
                {
                    // Only a leading "www." is dropped.
                    hostName = new Uri(url).Host;
                    hostName = hostName.StartsWith("www.") ? hostName.Substring(4) : hostName;
                }
                catch
                {

                }
            }
            return hostName;
        }
        /// <summary>
        /// Static and writable, so a change applies to every project in the process.
        /// </summary>
        public static string DefaultFieldPrefix = "Field_";
        

        private string startUrl;
        private List<string> urls;
        

    }
}
