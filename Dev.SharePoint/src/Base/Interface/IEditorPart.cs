/*
 * Contract for typed editor parts: build the controls, load values from a web part, and write
 * edits back to it.
 */
using System.Web.UI.WebControls.WebParts;

namespace Dev.SharePoint.Base.Interface
{
    public interface IEditorPart<TWebPart> where TWebPart : WebPart
    {
        #region Methods

        void CreateControls();
        void ApplyChanges(TWebPart webPart);
        void LoadData(TWebPart webPart);

        #endregion
    }
}
