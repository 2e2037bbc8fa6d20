// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The code access demand attribute of the object model. Mono does not enforce code access
// security, so it is kept as a plain attribute that records the demand.
using System;
using System.Security.Permissions;

namespace Microsoft.SharePoint.Security
{
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    public sealed class SharePointPermissionAttribute : Attribute
    {
        public SharePointPermissionAttribute(SecurityAction action)
        {
            Action = action;
        }

        public SecurityAction Action { get; private set; }

        public bool ObjectModel { get; set; }

        public bool Unrestricted { get; set; }

        public bool Impersonate { get; set; }

        public bool UnsafeSaveOnGet { get; set; }
    }
}
