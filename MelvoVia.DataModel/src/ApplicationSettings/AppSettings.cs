/*
 * Holds the application's persisted settings as a data-contract graph: the chosen browser type, a
 * list of recent projects, and layout state for the main form, the template editor and the browser
 * window. WindowSettings can also turn a window's position and size into comma-separated text and
 * back, so bounds can be stored as one string. The constructors fill every reference member, so
 * newly created settings have no null collections or sub-objects.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using MelvoVia.DataModel.Browser;

namespace MelvoVia.DataModel.ApplicationSettings
{
    [DataContract]
    public class AppSettings
    {
        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes, so these defaults
        /// apply only to instances created in code; members missing from stored data come back as
        /// null or zero.
        /// </summary>
        public AppSettings()
        {
            WebBrowserType = WebBrowserType.Chrome;
            RecentProjects = new List<RecentProject>();
            MelvoViaFormSettings = new WindowSettings();
            TemplateEditorSettings = new TemplateEditorSettings();
            BrowserSettings = new WindowSettings();
        }

        [DataMember]
        public WebBrowserType WebBrowserType { get; set; }

        [DataMember]
        public List<RecentProject> RecentProjects { get; set; }

        [DataMember]
        public WindowSettings MelvoViaFormSettings { get; set; }

        [DataMember]
        public TemplateEditorSettings TemplateEditorSettings { get; set; }

        [DataMember]
        public WindowSettings BrowserSettings { get; set; }
    }

    [DataContract]
    public class TemplateEditorSettings
    {
        [DataMember]
        public bool ActionsListVisible { get; set; }

        public TemplateEditorSettings()
        {
            ActionsListVisible = false;
        }
    }

    [DataContract]
    public class WindowSettings
    {
        public WindowSettings()
        {
            X = 0;
            Y = 0;
            Width = 0;
            Height = 0;
            TopMost = false;
        }

        [DataMember]
        public int X { get; set; }

        [DataMember]
        public int Y { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public bool TopMost { get; set; }

        /// <summary>
        /// TopMost is left out of the text, so a string written here and read back by
        /// ConvertFromString always gives TopMost false; for example X=10, Y=20, Width=800,
        /// Height=600 gives "10,20,800,600".
        /// </summary>
        public string ConvertToString()
        {
            return $"{X},{Y},{Width},{Height}";
        }

        public static string ConvertToString(int x, int y, int width, int height)
        {
            return $"{x},{y},{width},{height}";
        }

        /// <summary>
        /// Returns null instead of throwing in three cases: the input is null or empty, it does not
        /// split into exactly four parts (for example "10,20,800"), or int.Parse rejects a part
        /// (for example "10,20,a,600" or a number too large for int).
        /// </summary>
        public static WindowSettings ConvertFromString(string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                try
                {
                    var substrings = str.Split(',');
                    if (substrings.Length == 4)
                    {
                        return new WindowSettings
                        {
                            X = int.Parse(substrings[0]),
                            Y = int.Parse(substrings[1]),
                            Width = int.Parse(substrings[2]),
                            Height = int.Parse(substrings[3])
                        };
                    }

                    return null;
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }
    }

    public  class RecentProject
    {
        public string ProjectFile { get; set; }
        public System.DateTime LastUsed { get; set; }
        /// <summary>
        /// LastUsed starts at the local time of construction.
        /// </summary>
        public RecentProject()
        {
            LastUsed = System.DateTime.Now;
        }
    }
}
