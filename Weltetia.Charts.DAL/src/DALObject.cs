/*
 * Declares two callback signatures: one that receives a SharePoint list item together with a typed
 * data value, and one that receives a SharePoint list.
 */
using System.Dynamic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Exporters;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Common.Utils.Extension;
using Weltetia.Common.Utils.Logger;
using Microsoft.SharePoint.Administration;

namespace Weltetia.Charts.DAL
{
    public delegate void ModifyItem<T>(SPListItem item, T data);
    public delegate void ModifyList(SPList list);
}
