/*
 * Supplies a read-only editor pane titled "About Web Part" that shows the version of the assembly
 * that defines the edited web part. CreateControls builds two labels and LoadData fills them, so
 * CreateControls must run first. ApplyChanges writes nothing back.
 */
using System.Reflection;

using Dev.SharePoint.Base.EditorParts;
using Dev.SharePoint.Utils.Extensions;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;

namespace Dev.SharePoint.Base.EditorParts
{
    public class AboutEditorPart<TWebPart> : EditorPartBase<TWebPart> where TWebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private Label lblVersionLabel;
        private Label lblVersion;

        public AboutEditorPart(string parentID)
            : base(parentID)
        {
            Title = "About Web Part";
        }

        public override void CreateControls()
        {
            lblVersionLabel = new Label();
            Controls.Add(lblVersionLabel);

            lblVersion = new Label();
            Controls.Add(lblVersion);
        }

        public override void ApplyChanges(TWebPart webPart) { }

        public override void LoadData(TWebPart webPart)
        {
            lblVersionLabel.Text = "Web part version: ";
            // Reads the type of WebPartToEdit, not the webPart argument, and prints that
            // assembly's four-part version, such as 1.0.0.0.
            lblVersion.Text = WebPartToEdit.GetType().Assembly.GetName().Version.ToString();
        }
    }
}
