using MelvoVia.DataModel.Wrapper;
using System.Collections.Generic;
using System.Drawing;

namespace MelvoVia.WebAccess
{
    /// <summary>
    /// The page the browser shows and where its window is. Url is null when no page was read.
    /// </summary>
    public class PageInfo
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public Point Position { get; set; }
        public Size Size { get; set; }
        public List<DomainCookie> DomainCookies { get; set; } = new List<DomainCookie>();
    }
}
