// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Workflow templates of a web and their associations with lists and content types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowTemplate
    {
        public SPWorkflowTemplate(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }
    }

    public class SPWorkflowTemplateCollection : IEnumerable
    {
        private readonly List<SPWorkflowTemplate> templates = new List<SPWorkflowTemplate>();

        public int Count
        {
            get { return templates.Count; }
        }

        public SPWorkflowTemplate this[Guid id]
        {
            get { return templates.Find(t => t.Id == id); }
        }

        public void Add(SPWorkflowTemplate template)
        {
            templates.Add(template);
        }

        public IEnumerator GetEnumerator()
        {
            return templates.GetEnumerator();
        }
    }

    public class SPWorkflowAssociation
    {
        private SPWorkflowAssociation(SPWorkflowTemplate template, string name)
        {
            Id = Guid.NewGuid();
            BaseTemplate = template;
            Name = name;
        }

        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            SPWorkflowAssociation association = new SPWorkflowAssociation(template, name);
            association.SetTaskList(taskList);
            association.SetHistoryList(historyList);
            return association;
        }

        public static SPWorkflowAssociation CreateSiteContentTypeAssociation(SPWorkflowTemplate template, string name, string taskListName, string historyListName)
        {
            SPWorkflowAssociation association = new SPWorkflowAssociation(template, name);
            association.TaskListTitle = taskListName;
            association.HistoryListTitle = historyListName;
            return association;
        }

        public Guid Id { get; private set; }

        public SPWorkflowTemplate BaseTemplate { get; private set; }

        public string Name { get; set; }

        public Guid TaskListId { get; private set; }

        public string TaskListTitle { get; set; }

        public Guid HistoryListId { get; private set; }

        public string HistoryListTitle { get; set; }

        public bool LockItem { get; set; }

        public bool AutoStartCreate { get; set; }

        public bool AutoStartChange { get; set; }

        public bool AllowManual { get; set; }

        public SPBasePermissions PermissionsManual { get; set; }

        public string AssociationData { get; set; }

        public void SetTaskList(SPList list)
        {
            TaskListId = list == null ? Guid.Empty : list.ID;
            TaskListTitle = list == null ? null : list.Title;
        }

        public void SetHistoryList(SPList list)
        {
            HistoryListId = list == null ? Guid.Empty : list.ID;
            HistoryListTitle = list == null ? null : list.Title;
        }
    }

    public class SPWorkflowAssociationCollection : IEnumerable
    {
        private readonly List<SPWorkflowAssociation> associations = new List<SPWorkflowAssociation>();

        public int Count
        {
            get { return associations.Count; }
        }

        public SPWorkflowAssociation this[Guid id]
        {
            get { return associations.Find(a => a.Id == id); }
        }

        public SPWorkflowAssociation GetAssociationByName(string name, CultureInfo culture)
        {
            return associations.Find(a => string.Compare(a.Name, name, culture, CompareOptions.IgnoreCase) == 0);
        }

        public IEnumerator GetEnumerator()
        {
            return associations.GetEnumerator();
        }

        /// <summary>
        /// Internal in this stub, whereas SharePoint's association collection has a public Add.
        /// Here SPContentType.AddWorkflowAssociation calls it, and an association whose Id is
        /// already present throws SPException.
        /// </summary>
        internal void Add(SPWorkflowAssociation association)
        {
            if (this[association.Id] != null)
                throw new SPException(string.Format("The workflow association {0} already exists.", association.Name));
            associations.Add(association);
        }

        internal void Replace(SPWorkflowAssociation association)
        {
            int index = associations.FindIndex(a => a.Id == association.Id);
            if (index < 0)
                associations.Add(association);
            else
                associations[index] = association;
        }
    }
}
