/*
 * Builds a TemplateEditorViewModel filled with a fixed sample project in place of user data. The
 * constructor wraps a generated project in a ProjectContext, makes its template the active one and
 * adds two page entries. GetDesignTimeProject assembles the template from three data groups, five
 * data tags located by XPath-like paths, two template actions and a script delay. It then calls
 * Init on the template.
 */
using MelvoVia.DataModel.DocumentTree;
using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.Wpf.ViewModels {

    public class TemplateEditorDesignViewModel : TemplateEditorViewModel {
        public TemplateEditorDesignViewModel() {
            IsWorking = true;
            ActionsListVisible = true;

            projectContext = new Models.ProjectContext {
                Project = GetDesignTimeProject(),
            };
            // The active template is set only after projectContext holds the project, because it
            // is read from there.
            SetActiveTemplate(projectContext.Project.Template);
            PageTitles.Add(new WebAccess.PageInfo() { Title = "Page Title 2", Url = "http://test2.html" });
            PageTitles.Add(new WebAccess.PageInfo() { Title = "Page Title 1", Url = "http://test1.html" });
        }

        private static Project GetDesignTimeProject() {
            var project = new Project();
            var template = new Template();
            project.Template = template;
            project.StartUrl = "about:blank";

            // Each group is added before the next GetGroupName call. A name source that looks at
            // the groups already present therefore sees each earlier group.
            var listGroup = new DataGroup() { GroupName = template.GetGroupName(), IsList = true };
            template.DataGroups.Add(listGroup);

            var singleGroup = new DataGroup() { GroupName = template.GetGroupName(), IsList = false };
            template.DataGroups.Add(singleGroup);

            var listGroupExtra = new DataGroup() { GroupName = template.GetGroupName(), IsList = true };
            template.DataGroups.Add(listGroupExtra);

            // Tag data is random text of 30 or 40 characters, so the sample values differ each
            // time this view model is built.
            var nameElement = new DataTag(PathElement.ParseXcPath("/html[1]/body[1]/div[2]/div[3]/div[3]/div[2]/div[1]/div[1]/div[1]/div[1]/div[1]/div[2]/h4[1]/a[1]")) {
                FieldName = "Field 01",
                Data = Utilities.RandomHelper.RandomString(30, false)
            };

            // The picture tag is marked invalid and the email tag valid, so the sample holds both
            // states.
            var pictureElement = new DataTag(PathElement.ParseXcPath("/html[1]/body[1]/div[2]/div[3]/div[3]/div[2]/div[1]/div[1]/div[1]/div[1]/div[1]/div[1]/div[1]/a[1]/img[1]")) {
                FieldName = "Field 02",
                Data = Utilities.RandomHelper.RandomString(40, false),
                IsInvalid = true
            };
            // Paths can filter by text, as in [Text="Prompt1:"], and step back up with .. before
            // descending again.
            var emailElement = new DataTag(PathElement.ParseXcPath("/html[1]/body[1]/div[2]/div[3]/div[3]/div[2]/div[1]/dl[Text=\"Prompt1:\"][1]/../../div[1]/div[1]")) {
                FieldName = "Field 03",
                Data = Utilities.RandomHelper.RandomString(40, false),
                IsInvalid = false
            };

            var hrefElement = new DataTag(PathElement.ParseXcPath("/html[1]/body[1]/div[2]/div[3]/div[3]/div[2]/div[1]/div[1]/div[1]/div[1]/div[1]/div[2]/h4[1]/a[1]")) {
                FieldName = "Field 01",
                Data = "http://tests.com",
                HRef = "http://tests.com",
                DataCaptureType = DataCaptureType.HRef
            };

            var nextButtonElement = new DataTag(PathElement.ParseXcPath("/html[1]/body[1]/div[2]/div[3]/div[3]/div[2]/div[1]/div[1]/table[1]/tbody[1]/tr[1]/td[3]/a[Text=\"Next\"]")) {
                FieldName = "Next Element",
                Data = "Next",
                HRef = "about:blanc"
            };

            // The list group gets four tags, while the single group gets only the next-button tag.
            listGroup.DataTags.Add(nameElement);
            listGroup.DataTags.Add(pictureElement);
            listGroup.DataTags.Add(emailElement);
            listGroup.DataTags.Add(hrefElement);

            singleGroup.DataTags.Add(nextButtonElement);

            template.AsyncScriptDelay = 2.0;

            var childTemplate = new Template();
            childTemplate.AddDefaultGroup();

            // The LoadPage action points at nameElement, the first tag of the list group, and
            // opens a child template that holds its default group.
            var childTemplateAction = new TemplateAction() { ActionType = ActionType.LoadPage, ChildTemplate = childTemplate, Element = nameElement, Template = template };

            var clickAction = new TemplateAction() { ActionType = ActionType.Click, Element = nextButtonElement, Template = template };

            template.TemplateActions.Add(childTemplateAction);
            template.TemplateActions.Add(clickAction);
            // Init runs last, after every group, tag and action has been attached to the template.
            template.Init();

            return project;
        }
    }
}
