/*
 * Tracks numeric paging for a template. The constructor finds the first click action that has an
 * element, takes the last step of that element's first path, and turns numeric paging on if the
 * step's data parses as a number. A caller then steps through pages with IncreaseNextElement, uses
 * ModifyNextElementPath to write the original number plus the counter into that path step, and
 * uses RestoreNextElementPath to put the original number back.
 */
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using log4net;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;

namespace MelvoVia.WebAccess.Processor
{
    public class PagingHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool numericPaging;
        private int originalNextPageNumber;
        private int nextPageCounter;
        private Template template;

        private PathElement nextPageElement;

        /// <summary>
        /// Setting this to true has no effect on the path unless the constructor found a next-page
        /// step.
        /// </summary>
        public bool NumericPaging { get { return numericPaging; } set { numericPaging = value; } }

        public int NextPageCounter { get { return nextPageCounter; } }

        public PagingHelper(Template template)
        {
            this.template = template;
            nextPageCounter = 0;

            // Get index of first page is there is a click for next page
            TemplateAction nextPageAction = template.TemplateActions
                .Where(t => t.ActionType == ActionType.Click && t.Element != null).FirstOrDefault();

            if (nextPageAction != null && nextPageAction.Element.Paths.Any())
            {
                PathContainer firstPath = nextPageAction.Element.Paths.First();
                nextPageElement = firstPath.Path.LastOrDefault();
                // For example, a last step whose data is "2" sets originalNextPageNumber to 2 and
                // turns paging on, while data that isn't numeric leaves paging off.
                if (nextPageElement != null && int.TryParse(nextPageElement.Data, out originalNextPageNumber))
                {
                    log.Debug("Numeric paging. First page link " + originalNextPageNumber);
                    numericPaging = true;
                }
            }
        }

        public void ModifyNextElementPath()
        {
            if (NumericPaging && nextPageElement != null)
            {
                // Because the counter starts at 0, the first call writes the original number. With
                // an original of 2 and a counter of 3, the data becomes "5".
                nextPageElement.Data = (originalNextPageNumber + nextPageCounter).ToString();
            }
        }

        public void RestoreNextElementPath()
        {
            if (NumericPaging && nextPageElement != null)
            {
                nextPageElement.Data = originalNextPageNumber.ToString();
            }
        }

        public void IncreaseNextElement()
        {
            nextPageCounter++;
        }
    }
}
