// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Content types of a web or list, with their workflow associations.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    /// <summary>A content type id, a hexadecimal string such as "0x0100...".</summary>
    public struct SPContentTypeId : IEquatable<SPContentTypeId>
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            if (string.IsNullOrEmpty(id) || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(string.Format("Invalid content type id: {0}", id));
            this.id = id.ToUpperInvariant().Replace("0X", "0x");
        }

        public bool Equals(SPContentTypeId other)
        {
            return string.Equals(id, other.id, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && Equals((SPContentTypeId)obj);
        }

        public override int GetHashCode()
        {
            return id == null ? 0 : id.GetHashCode();
        }

        public override string ToString()
        {
            return id;
        }
    }

    public class SPContentType
    {
        private readonly SPWorkflowAssociationCollection workflowAssociations = new SPWorkflowAssociationCollection();

        public SPContentType(SPContentTypeId id, string name)
        {
            Id = id;
            Name = name;
        }

        public SPContentTypeId Id { get; private set; }

        /// <summary>The web whose collection holds this content type.</summary>
        public SPWeb ParentWeb { get; internal set; }

        public string Name { get; set; }

        public SPWorkflowAssociationCollection WorkflowAssociations
        {
            get { return workflowAssociations; }
        }

        public SPWorkflowAssociation AddWorkflowAssociation(SPWorkflowAssociation association)
        {
            workflowAssociations.Add(association);
            return association;
        }

        public void UpdateWorkflowAssociation(SPWorkflowAssociation association)
        {
            workflowAssociations.Replace(association);
        }

        /// <summary>Copies this content type's associations to the list content types with its id.</summary>
        public void UpdateWorkflowAssociationsOnChildren(bool generateFullChangeList)
        {
            // The argument is ignored here. Only list content types whose id equals this one
            // exactly get the associations. SharePoint also reaches content types derived from
            // this one, such as list copies, whose ids extend the parent id.
            if (ParentWeb == null)
                return;
            foreach (SPWeb web in ParentWeb.Site.AllWebs)
                foreach (SPList list in web.Lists)
                {
                    SPContentType child = list.ContentTypes[Id];
                    if (child != null && child != this)
                        foreach (SPWorkflowAssociation association in workflowAssociations)
                            child.WorkflowAssociations.Replace(association);
                }
        }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly List<SPContentType> contentTypes = new List<SPContentType>();
        private readonly SPWeb web;

        internal SPContentTypeCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count
        {
            get { return contentTypes.Count; }
        }

        public SPContentType this[SPContentTypeId id]
        {
            get { return contentTypes.Find(c => c.Id.Equals(id)); }
        }

        public SPContentType this[string name]
        {
            get { return contentTypes.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public SPContentType Add(SPContentType contentType)
        {
            if (this[contentType.Id] != null)
                throw new SPException(string.Format("The content type {0} already exists.", contentType.Id));
            contentType.ParentWeb = web;
            contentTypes.Add(contentType);
            return contentType;
        }

        public IEnumerator GetEnumerator()
        {
            return contentTypes.GetEnumerator();
        }
    }
}
