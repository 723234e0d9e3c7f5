/*
 * Remembers rows already collected so that a template with ExcludeDuplicates can skip repeats.
 * Each row's key is the concatenated string form of its items' node contents; items without a node
 * add nothing, and the data group is not part of the key. The public Add stores only rows that
 * belong to list data groups and have no item bound to a non-Update template action, and Contains
 * checks new rows against those keys. The dictionary works as a set; every stored value is empty.
 */
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelvoVia.WebAccess.Processor
{
    public class CrawlerCache
    {
        private Template template;
        private Dictionary<string, string> uniquenessDict = new Dictionary<string, string>();
        public CrawlerCache(Template t)
        {
            template = t;
        }

        private string ConvertToString(DataRow dr)
        {
            StringBuilder sb = new StringBuilder();
            foreach(var item in dr.DataItems)
            {
                if(item.Node!=null)
                {
                    var nodeContent = new NodeContent();
                    NodeContent.CopyContent(item.Node, nodeContent);
                    sb.Append(nodeContent.ConvertToString());
                }
            }
            return sb.ToString();
        }

        public bool Contains(DataRow drow)
        {
            // An empty cache answers false without building the key string.
            if (!uniquenessDict.Any()) return false;

            string rowAsString = ConvertToString(drow);

            return uniquenessDict.ContainsKey(rowAsString);
        }

        private bool Add(DataRow drow)
        {
            string rowAsString = ConvertToString(drow);

            if (!uniquenessDict.ContainsKey(rowAsString))
            {
                uniquenessDict.Add(rowAsString, string.Empty);
                return true;
            }
            else
                return false;
        }

        public void Add(List<DataRow> data)
        {
            if (!template.ExcludeDuplicates)
                return;

            foreach (DataRow dr in data)
            {
                var dg = template.DataGroups.Where(g => g.Id == dr.DataGroupId).FirstOrDefault();
                if (dg != null && dg.IsList &&
                     !dr.DataItems.Exists(di => template.TemplateActions.Exists(ta => ta.Element != null && ta.Element.Id == di.DataTagId && ta.ActionType != ActionType.Update)))
                    Add(dr);
            }
        }
    }
}
