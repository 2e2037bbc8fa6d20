using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using Microsoft.SharePoint.Workflow;

namespace Dev.SharePoint.Workflow
{
	#region WorkflowFormPageBase
	/// <summary>
	/// Base abstract class for form pages for workflows
	/// </summary>
    public abstract class WorkflowFormPageBase : LayoutsPageBase
    {
	#region Public and Private Fields

	    protected System.Guid taskListId;
		protected string workflowName;
		protected string taskListName;
		protected System.Guid historyListId;
		protected string historyListName;

		protected SPWorkflowTemplate baseTemplate;
		protected SPWorkflowAssociation assocTemplate;
		protected bool lockItem;
		protected bool allowManual;
		protected bool autoStartCreate;
		protected bool autoStartChange;
	    protected bool setDefault;
		protected bool updateLists = false;
		
		protected HyperLink hlReturn;

		protected SPList list;
		protected SPContentType contentType;
		public string strGroup = "Group";
		protected string queryParams;
		protected bool contentTypeTemplate;
		
		private bool postBack;

		#endregion

	#region Abstract Members

	    /// <summary>
	    /// Initialize UI controls based on type serialized info
	    /// </summary>
	    /// <param name="associationXml">Serialized object xml</param>
	    protected abstract void PopulatePageFromXml(string associationXml);

	    /// <summary>
	    /// Serialize object that contains info, needed for this particular workflow 
	    /// based on UI controls
	    /// </summary>
	    /// <returns>Serialized object xml</returns>
	    protected abstract string SerializeFormToString();

	#endregion
	    
	#region Proprties

	    protected FormType PageType { get; set; }

	    /// <summary>
		/// Indicates that is this page a postback
		/// </summary>
	    protected bool IsPostBack
	    {
	        get { return postBack; }
	    }

	#endregion
		
	#region Workflow Page Load

	    /// <summary>
		/// Load event for common flow. Check permisions for list or content type
		/// and visibility for new tasks and hist lists
		/// </summary>
		/// <param name="ea">Event arguments</param>
		protected override void OnLoad(EventArgs ea)
		{
			base.OnLoad(ea);
			this.EnsureRequestParamsParsed();

            SPBasePermissions checkPermissions = SPBasePermissions.Open | SPBasePermissions.ViewPages;

		    if (this.contentTypeTemplate)
				checkPermissions |= SPBasePermissions.AddAndCustomizePages;
			else
                checkPermissions |= SPBasePermissions.ManageLists;

            this.Web.CheckPermissions(checkPermissions);
		}

		/// <summary>
		/// Method for validating query params. Initializes tasks and histtask list
		/// properties depending on what type workflow is configured for.
		/// </summary>
	    protected void EnsureRequestParamsParsed()
	    {
	        string listParam = Request.QueryString["List"];
	        string contentTypeParam = Request.QueryString["ctype"];
	        if (listParam != null)
	        {
	            this.list = this.Web.Lists[new Guid(listParam)];
	        }
	        if (contentTypeParam != null)
	        {
	            this.queryParams = "?ctype=" + contentTypeParam;
	            if (this.list != null)
	            {
	                this.queryParams = this.queryParams + "&List=" + listParam;
	                this.contentType = this.list.ContentTypes[new SPContentTypeId(contentTypeParam)];
	                return;
	            }
	            this.contentType = this.Web.ContentTypes[new SPContentTypeId(contentTypeParam)];
	            this.contentTypeTemplate = true;
	            return;
	        }
	        this.queryParams = "?List=" + listParam;
	    }
	#endregion

	#region Serialization Helper Methods

	    /// <summary>
	    /// Method for deserializing workflow data from xml
	    /// </summary>
	    /// <typeparam name="T">Type of data that serializes a class derived from WorkflowData</typeparam>
	    /// <param name="associationXml">Serialized version of tasktype object</param>
	    /// <returns>Instance of class derived from WorkflowTaskTypeData</returns>
	    protected WorkflowData DeserializeObject<T>(string associationXml) where T : WorkflowData
	    {
	        Type objectType = typeof(T);
	        XmlSerializer serializer = new XmlSerializer(objectType);
	        XmlTextReader reader = new XmlTextReader(new StringReader(associationXml));
	        reader.XmlResolver = null;
	        WorkflowData result = serializer.Deserialize(reader) as WorkflowData;
	        return result;
	    }

	    /// <summary>
	    /// Method for serializing workflow data as xml
	    /// </summary>
	    /// <typeparam name="T">Type of data that serializes a class derived from WorkflowData</typeparam>
	    /// <param name="dataObject">Class derived from WorkflowTaskTypeData or generic WorkflowTaskData</param>
	    /// <returns>Serialized version of class derived from WorkflowTaskTypeData or generic WorkflowTaskData</returns>
	    protected string SerializeObject<T>(WorkflowData dataObject) where T : WorkflowData
	    {
	        Type objectType = typeof(T);
	        using (MemoryStream stream = new MemoryStream())
	        {

	            XmlSerializer serializer = new XmlSerializer(objectType);
	            serializer.Serialize(stream, dataObject);
	            stream.Position = 0;
	            byte[] streamData = new byte[stream.Length];
	            stream.Read(streamData, 0, streamData.Length);
	            return Encoding.UTF8.GetString(streamData);
	        }
	    }

	#endregion
	    

	#region Workflow Association

	    /// <summary>
		/// Method for gettinng current association info from Sharepoint Site. Maps text fields to objects.
		/// </summary>
	    protected void FetchAssociationInfo()
		{
			baseTemplate = this.Web.WorkflowTemplates[new Guid(Request.Params["WorkflowDefinition"])];
			assocTemplate = null;
			SPWorkflowAssociationCollection associations;
			if (contentType != null)
			{
				associations = contentType.WorkflowAssociations;
				hlReturn.Text = contentType.Name;
                hlReturn.NavigateUrl = "ManageContentType.aspx" + queryParams;
			}
			else
			{
				list.CheckPermissions(SPBasePermissions.ManageLists);
				associations = list.WorkflowAssociations;
				hlReturn.Text = list.Title;
				hlReturn.NavigateUrl = list.DefaultViewUrl;
			}
			if (associations == null || associations.Count < 0)
			{
				throw new SPException("No Associations Found");
			}
			this.autoStartCreate = Request.Params["AutoStartCreate"] == "ON";
			this.autoStartChange = Request.Params["AutoStartChange"] == "ON";
			this.allowManual = Request.Params["AllowManual"] == "ON";
			this.lockItem = Request.Params["LockItem"] == "ON";
		    this.setDefault = this.Request.Params["SetDefault"] == "ON";
			this.updateLists = Request.Params["UpdateLists"] == "TRUE";
			string guid = Request.Params["GuidAssoc"];
			if (!string.IsNullOrEmpty(guid))
			{
				assocTemplate = associations[new Guid(guid)];
			}
			SPWorkflowAssociation assoc = associations.GetAssociationByName(workflowName, Web.Locale);
			if (assoc != null)
			{
				if (assocTemplate == null || assocTemplate.Id != assoc.Id)
					throw new SPException("Duplicate workflow name is detected.");
			}
		}

		/// <summary>
		/// Method for mapping task and historyTask names to list objects
		/// </summary>
		protected void GetTaskAndHistoryList()
		{
			if (contentTypeTemplate)
			{
				taskListName = Request.Params["TaskList"];
				historyListName = Request.Params["HistoryList"];
			}
			else
			{
				string taskList = Request.Params["TaskList"];
			    if (taskList[0] != 'z')
			    {
			        taskListId = new Guid(taskList);
			    }
			    else
			    {
			        SPList list = null;
			        taskListName = taskList.Substring(1);
			        try
			        {
			            list = this.Web.Lists[taskListName];
			        }
			        catch (ArgumentException)
                    {
			        }
			        if (list != null)
			        {
			            throw new SPException("A list already exists with the same name as that proposed for the new task list. Use your browser's Back button and either change the name of the workflow or select an existing task list.&lt;br&gt;");
			        }
			    }
			    string historyList = Request.Params["HistoryList"];
			    if (historyList[0] != 'z')
			    {
			        historyListId = new Guid(historyList);
			        return;
			    }
			    SPList list2 = null;
			    historyListName = historyList.Substring(1);
			    try
			    {
			        list2 = this.Web.Lists[historyListName];
			    }
			    catch (ArgumentException)
                {
			    }
			    if (list2 != null)
			    {
			        throw new SPException("A list already exists with the same name as that proposed for the new history list. Use your browser's Back button and either change the name of the workflow or select an existing history list.&lt;br&gt;");
			    }
			}
		}

		/// <summary>
		/// Generate relative url
		/// </summary>
		/// <param name="pgIn">Current page</param>
		/// <param name="strPage">Page which command link</param>
		/// <param name="strGrpName">Page params</param>
		/// <returns>Generated url string</returns>
		public String StrGetRelativeUrl(Page pgIn, String strPage, String strGrpName)
		{
			String strUrl = StrGetWebRelativePath(pgIn) + strPage;
			if (FValidString(strGrpName))
				strUrl += "?" + SPHttpUtility.UrlKeyValueEncode(strGroup) + "=" + SPHttpUtility.UrlKeyValueEncode(strGrpName);
			return strUrl;
		}

		/// <summary>
		/// Get the folder part of the current request url
		/// </summary>
		/// <param name="pgIn">Current page</param>
		/// <returns>Generated url string</returns>
		public String StrGetWebRelativePath(Page pgIn)
		{
			String strPath = (String)SPUtility.OriginalServerRelativeRequestUrl;
			int iTemp = strPath.LastIndexOf('/');
			if (iTemp > 0)
			{
				strPath = SPHttpUtility.UrlPathEncode(SPHttpUtility.UrlPathDecode(strPath, true), true);
				iTemp = strPath.LastIndexOf('/');
				return strPath.Substring(0, iTemp + 1);
			}
			else
				return String.Empty;
		}

		/// <summary>
		/// Check that string is valid and it length is less than maxLength constant
		/// </summary>
		/// <param name="strIn">String to check</param>
		/// <returns>Boolean</returns>
		public bool FValidString(String strIn)
		{
			return FValidString(strIn, 2048);
		}

		/// <summary>
		/// Check that string is valid and it length is less than maxLength parameter
		/// </summary>
		/// <param name="strIn">String to check</param>
		/// <param name="nMaxLength">Maxinum length for string</param>
		/// <returns>Boolean</returns>
		public bool FValidString(String strIn, uint nMaxLength)
		{
			return (!String.IsNullOrEmpty(strIn) && (strIn.Length <= nMaxLength));
		}


		/// <summary>
		/// Main procedure for saving association to Sharepoint Site
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">Event arguments</param>
		public void BtnOK_Click(object sender, EventArgs e)
		{
			SPList taskObj = null;
			SPList histTaskObj = null;
			if (!Page.IsValid)
				return;
			if (!this.contentTypeTemplate)
			{
				if (this.taskListId == Guid.Empty)
				{
					string descr = string.Format("Task list for the {0} workflow.", this.workflowName);
					this.taskListId = this.Web.Lists.Add(this.taskListName, descr, SPListTemplateType.Tasks);
				}
				if (this.historyListId == Guid.Empty)
				{
					string descr = string.Format("History list for the {0} workflow.", this.workflowName);
					this.historyListId = this.Web.Lists.Add(this.historyListName, descr, SPListTemplateType.WorkflowHistory);
				}
				taskObj = this.Web.Lists[this.taskListId];
				histTaskObj = this.Web.Lists[this.historyListId];
			}
			bool newAssoc;
			if (this.assocTemplate == null)
			{
				newAssoc = true;
				if (!this.contentTypeTemplate)
				{
		            this.assocTemplate = SPWorkflowAssociation.CreateListAssociation(this.baseTemplate, this.workflowName, taskObj, histTaskObj);
				}
				else
				{
		            this.assocTemplate = SPWorkflowAssociation.CreateSiteContentTypeAssociation(this.baseTemplate, this.workflowName, this.taskListName, this.historyListName);
				}
			}
			else
			{
				newAssoc = false;
				this.assocTemplate.Name = this.workflowName;
				if (!this.contentTypeTemplate)
				{
					this.assocTemplate.SetTaskList(taskObj);
					this.assocTemplate.SetHistoryList(histTaskObj);
				}
				else
				{
					this.assocTemplate.TaskListTitle = this.taskListName;
					this.assocTemplate.HistoryListTitle = this.historyListName;
				}
			}

			this.assocTemplate.Name = this.workflowName;
			this.assocTemplate.LockItem = this.lockItem;
			this.assocTemplate.AutoStartCreate = this.autoStartCreate;
			this.assocTemplate.AutoStartChange = this.autoStartChange;
			this.assocTemplate.AllowManual = this.allowManual;
			if (this.assocTemplate.AllowManual)
			{
                SPBasePermissions perm1 = SPBasePermissions.EmptyMask;
			    if (this.Request.Params["ManualPermEditItemRequired"] == "ON")
			    {
                    perm1 |= SPBasePermissions.EditListItems;
			    }
			    if (this.Request.Params["ManualPermManageListRequired"] == "ON")
			    {
                    perm1 |= SPBasePermissions.ManageLists;
			    }

                this.assocTemplate.PermissionsManual = perm1;
	            
			}
			// For custom configs. don't forget to set ASSOCIATION data somewhere
			this.assocTemplate.AssociationData = this.SerializeFormToString();
			if (this.contentType != null)
			{

				if (newAssoc)
				{
					contentType.AddWorkflowAssociation(assocTemplate);
				}
				else
				{
					contentType.UpdateWorkflowAssociation(assocTemplate);
				}
				if (updateLists)
					contentType.UpdateWorkflowAssociationsOnChildren(false);
			}
			else
			{
				if (newAssoc)
				{
					list.AddWorkflowAssociation(assocTemplate);
				}
				else
				{
					list.UpdateWorkflowAssociation(assocTemplate);
				}
			    if (this.assocTemplate.AllowManual && list.EnableMinorVersions)
			    {
			        if (list.DefaultContentApprovalWorkflowId != assocTemplate.Id && setDefault)
			        {
			            if (!list.EnableModeration)
			                list.EnableModeration = true;
			            list.DefaultContentApprovalWorkflowId = this.assocTemplate.Id;
				        list.Update();
                    }
			        else if (list.DefaultContentApprovalWorkflowId == assocTemplate.Id && !setDefault)
			        {
                        list.DefaultContentApprovalWorkflowId = System.Guid.Empty;
			            list.Update();
			        }
			    }
			}
			string strRedirectUrl = StrGetRelativeUrl(this, "../../WrkSetng.aspx", null) + this.queryParams;
			Response.Redirect(strRedirectUrl);
		}

		/// <summary>
		/// Function for sequential calls of an event during postback
		/// </summary>
	    protected void PostBackInitialization()
	    {
	        
	        this.ViewState["PostBack"] = (this.ViewState["PostBack"] == null) ? false : true;
	        this.postBack = (bool)this.ViewState["PostBack"];
	        	        
	    }
	#endregion


    }
	#endregion

	#region InitiationPage
	/// <summary>
	/// Base implementation for workflow initiation page
	/// </summary>
    public abstract class InitiationPage : WorkflowFormPageBase
    {
        public InitiationPage()
        {
            this.PageType = FormType.Initiation;
        }
    }
    #endregion 
}
