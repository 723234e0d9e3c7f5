/*
 * Describes one step a template performs on a page: a browser command on an element tag, a custom
 * script, or a set of URLs, with the expected response, an optional child template and a delay.
 * Info picks the most specific description available, and Delay adds this action's own delay to
 * the delay of the template it leads to or belongs to. Clone copies the action with the same Id
 * and its own copies of the Element tag and the Urls list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Runtime.Serialization;
using MelvoVia.DataModel.Wrapper;


namespace MelvoVia.DataModel.Wrapper
{
    [DataContract]
    public class TemplateAction
    {
        public TemplateAction()
        {
            this.Id = Guid.NewGuid();
            this.BrowserCommand = BrowserCommand.Click;
            this.ActionType = ActionType.Open;
            this.ResponseType = ResponseType.NewPage;
            this.Element = null;
            this.OpenNewTab = false;
            this.ResponseTypeConfirmed = false;
            this.Urls = new List<string>();
            this.MaxActions = 0;
            this.ActionDelay = 0;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public ActionType ActionType { get; set; }

        [DataMember]
        public BrowserCommand BrowserCommand { get; set; }

        [DataMember]
        public DataTag Element { get; set; }

        [DataMember]
        public ResponseType ResponseType { get; set; }

        [DataMember]
        public bool OpenNewTab { get; set; }

        [DataMember]
        public Template ChildTemplate { get; set; }

        // Access to the parent template
        [DataMember]
        public Template Template { get; set; }

        [DataMember]
        public bool ResponseTypeConfirmed {get;set;}

        [DataMember]
        public List<string> Urls { get; set; }

        /// <summary>
        /// Custom Javascript action
        /// </summary>
        [DataMember]
        public string Script {get;set;}

		/// <summary>
		/// Alternative for actions that are executed until the Button doesn't exist anymore on page
		/// For example by the clicking the "more" button on the bottom of the web page
		/// An alternative will be given in the number of executions or timeout
		/// </summary>
		[DataMember]
		public int MaxActions { get; set; }

        /// <summary>
        /// Delay time after action completes in seconds
        /// </summary>
        [DataMember]
        public double ActionDelay { get; set; }

        /// <summary>
        /// Preference order: the element's short label, then the script text, then the first URL,
        /// otherwise null.
        /// </summary>
        public string Info
        {
            get
            {
                if (this.Element != null)
                {
                    return this.Element.FieldNameData;
                }

                if (this.Script != null)
                {
                    return Script;
                }

                if (this.Urls.Any())
                {
                    return this.Urls.FirstOrDefault();
                }
                return null;
            }
        }

        /// <summary>
        /// The action's own delay plus the child template's delay when a child template is set,
        /// otherwise the parent template's delay, otherwise 0.5. Example: ActionDelay 2 with no
        /// child and a parent Delay of 1 gives 3, and with no templates at all it gives 2.5.
        /// </summary>
        public double Delay
        {
            get
            {
                return this.ActionDelay + (this.ChildTemplate != null ? ChildTemplate.Delay : (this.Template != null ? Template.Delay : 0.5));
            }
        }

        /// <summary>
        /// Element is cloned, so its DataGroup link is null in the copy. ChildTemplate and Template
        /// are assigned as they stand, not cloned. Urls gets a new list, so adding to it does not
        /// change the original.
        /// </summary>
        public TemplateAction Clone()
        {
            return new TemplateAction
                               {
                                   Id = this.Id,
                                   BrowserCommand = this.BrowserCommand,
                                   ResponseType = this.ResponseType,
                                   ActionType = ActionType,
                                   OpenNewTab = OpenNewTab,
                                   Element = Element != null ? Element.Clone() : null,
                                   ChildTemplate = ChildTemplate,
                                   Template = this.Template,
                                   ResponseTypeConfirmed = this.ResponseTypeConfirmed,
                                   Urls = new List<string>(Urls),
							       MaxActions = this.MaxActions,
                                   ActionDelay = this.ActionDelay,
                                   Script = this.Script};
        }

        public static List<TemplateAction> Clone(List<TemplateAction> actions)
        {
            return actions.Select(a => a.Clone()).ToList();
        }
        
    }
}
