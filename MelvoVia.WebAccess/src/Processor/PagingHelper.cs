using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;
using log4net;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;

namespace MelvoVia.WebAccess.Processor
{
    /// <summary>
    /// Handles numeric "next page" links by rewriting the last path element of the template's first
    /// click action so that it points at the next page number.
    /// </summary>
    public class PagingHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private bool numericPaging;
        private int originalNextPageNumber;
        private int nextPageCounter;
        private Template template;

        private PathElement peNext;

        public bool NumericPaging { get { return numericPaging; } set { numericPaging = value; } }

        public int NextPageCounter { get { return nextPageCounter; } }

        public PagingHelper(Template template)
        {
            this.template = template;
            nextPageCounter = 0;

            // Get index of first page is there is a click for next page
            TemplateAction taFirstNextPageAction = template.TemplateActions
                .Where(t => t.ActionType == ActionType.Click && t.Element != null).FirstOrDefault();

            if (taFirstNextPageAction != null && taFirstNextPageAction.Element.Paths.Any())
            {
                PathContainer firstPath = taFirstNextPageAction.Element.Paths.First();
                peNext = firstPath.Path.LastOrDefault();
                // Paging counts as numeric only when that element's Data parses as an integer.
                // Otherwise the path is never changed.
                if (peNext != null && int.TryParse(peNext.Data, out originalNextPageNumber))
                {
                    log.Debug("Numeric paging. First page link " + originalNextPageNumber);
                    numericPaging = true;
                }
            }
        }

        public void ModifyNextElementPath()
        {
            if (NumericPaging && peNext != null)
            {
                // With a first link of 2 and a counter of 3, this writes "5". It changes the
                // template's own path element, so call RestoreNextElementPath afterwards.
                peNext.Data = (originalNextPageNumber + nextPageCounter).ToString();
            }
        }

        public void RestoreNextElementPath()
        {
            if (NumericPaging && peNext != null)
            {
                peNext.Data = originalNextPageNumber.ToString();
            }
        }

        public void IncreaseNextElement()
        {
            // The counter starts at 0, so before the first increase the original number is
            // written.
            nextPageCounter++;
        }
    }
}
