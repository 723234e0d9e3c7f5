/*
 * Records a page URL under an identifier generated fresh at construction.
 */
using System;

namespace MelvoVia.DataModel.CollectedData
{
    public class WebPage
    {
        public WebPage()
        {
            Id = Guid.NewGuid();
        }

        public Guid Id { get; set; }

        public string Url { get; set; }
    }
}
