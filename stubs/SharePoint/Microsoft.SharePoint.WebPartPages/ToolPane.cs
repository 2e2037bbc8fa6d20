// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The page's tool pane (?ToolPaneView=2&WebPartID=<id>): the editor parts of the part being edited,
// synced from the part, and on OK applied to it and saved through SPLimitedWebPartManager.
using System;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class ToolPane : Control, INamingContainer
    {
        // Mono's editor part leaves to its zone, which Mono lacks, the part it edits and the zone
        // itself; and its Part keeps the child controls in a collection of its own, which the page
        // never renders, finds or posts back to (as for WebPart): the pane sets these as a zone does.
        private static readonly FieldInfo PartToEdit = typeof(EditorPart).GetField("webPartToEdit", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PartZone = typeof(EditorPart).GetField("zone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PartControls = typeof(Part).GetField("controls", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly WebPart webPart;
        private readonly string pageUrl;
        private EditorPartCollection editorParts;

        public ToolPane(WebPart webPart, string pageUrl)
        {
            this.webPart = webPart;
            this.pageUrl = pageUrl;
            ID = "ToolPane";
        }

        protected override void CreateChildControls()
        {
            editorParts = webPart.CreateEditorParts() ?? new EditorPartCollection();
            foreach (EditorPart part in editorParts)
            {
                PartToEdit.SetValue(part, webPart);
                PartZone.SetValue(part, this);
                PartControls.SetValue(part, ((Control)part).Controls);
                Controls.Add(part);
            }
            Button ok = new Button { ID = "OK", Text = "OK" };
            ok.Click += (sender, e) => Apply();
            Controls.Add(ok);
        }

        private void Apply()
        {
            bool applied = true;
            foreach (EditorPart part in editorParts)
                applied &= part.ApplyChanges();
            if (applied)
                using (SPLimitedWebPartManager manager = SPContext.Current.Web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.Shared))
                    manager.SaveChanges(webPart);
        }

        protected override void OnPreRender(EventArgs e)
        {
            EnsureChildControls();
            foreach (EditorPart part in editorParts)
                part.SyncChanges();
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-ToolPaneOuter\">");
            foreach (Control control in Controls)
            {
                EditorPart part = control as EditorPart;
                if (part != null)
                    writer.Write("<h3 class=\"ms-TPHeader\">{0}</h3>", HttpUtility.HtmlEncode(part.Title));
                control.RenderControl(writer);
            }
            writer.Write("</div>");
        }
    }
}
