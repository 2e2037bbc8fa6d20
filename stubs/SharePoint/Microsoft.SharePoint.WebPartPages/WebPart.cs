// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// SharePoint's web part base, its menu, and the filter connection interfaces and transformers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private string height = string.Empty;
        private string width = string.Empty;
        private WebPartMenu menu;
        private WebPartManager detachedManager;

        /// <summary>Mono's web part leaves the text direction unimplemented; a part renders with none.</summary>
        public override ContentDirection Direction
        {
            get { return ContentDirection.NotSet; }
            set { }
        }

        /// <summary>Mono's web part renders none of its child controls; a part renders each of them.</summary>
        protected override void RenderChildren(System.Web.UI.HtmlTextWriter writer)
        {
            foreach (System.Web.UI.Control control in Controls)
                control.RenderControl(writer);
        }

        /// <summary>The height as text ("500px"); empty when not set.</summary>
        public new string Height
        {
            get { return height; }
            set
            {
                height = value ?? string.Empty;
                base.Height = ParseUnit(height);
            }
        }

        public new string Width
        {
            get { return width; }
            set
            {
                width = value ?? string.Empty;
                base.Width = ParseUnit(width);
            }
        }

        /// <summary>The zone of the page the part is in.</summary>
        public string ZoneID { get; set; }

        /// <summary>The part's place in its zone.</summary>
        public int PartOrder { get; set; }

        /// <summary>The page's web part manager (one is made for a page that has none).</summary>
        public WebPartManager WebPartManager
        {
            get
            {
                if (Page == null)
                    return detachedManager ?? (detachedManager = new WebPartManager());
                WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
                if (manager == null)
                {
                    manager = new WebPartManager();
                    manager.ID = "SPWebPartManager";
                    manager.Page = Page;
                    manager.Register(Page);
                }
                return manager;
            }
        }

        /// <summary>The part's drop-down menu.</summary>
        public WebPartMenu WebPartMenu
        {
            get { return menu ?? (menu = new WebPartMenu()); }
        }

        /// <summary>The editor parts of the tool pane; the base has none.</summary>
        public virtual EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection();
        }

        private static Unit ParseUnit(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text) ? Unit.Empty : Unit.Parse(text);
            }
            catch (FormatException)
            {
                return Unit.Empty;
            }
        }
    }

    public class MenuItem
    {
        public MenuItem(string text, string clientEvent)
        {
            Text = text;
            ClientEvent = clientEvent;
            Visible = true;
            Enabled = true;
        }

        public MenuItem(string text, string id, string clientEvent)
            : this(text, clientEvent)
        {
            MenuID = id;
        }

        public string MenuID { get; set; }

        public string Text { get; set; }

        /// <summary>The script run on click.</summary>
        public string ClientEvent { get; set; }

        public string ImageUrl { get; set; }

        public bool Visible { get; set; }

        public bool Enabled { get; set; }
    }

    public class MenuItemCollection : CollectionBase
    {
        public MenuItem this[int index]
        {
            get { return (MenuItem)List[index]; }
        }

        public int Add(MenuItem item)
        {
            return List.Add(item);
        }

        public void Insert(int index, MenuItem item)
        {
            List.Insert(index, item);
        }

        public void Remove(MenuItem item)
        {
            List.Remove(item);
        }

        public MenuItem ItemFromID(string id)
        {
            return List.Cast<MenuItem>().FirstOrDefault(i => i.MenuID == id);
        }
    }

    public class WebPartMenu
    {
        private readonly MenuItemCollection menuItems = new MenuItemCollection();

        public MenuItemCollection MenuItems
        {
            get { return menuItems; }
        }
    }

    [Flags]
    public enum ConsumerParameterCapabilities
    {
        None = 0,
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4,
        SupportsEmptyValue = 8
    }

    public class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
            Name = name;
            Capabilities = capabilities;
        }

        public string Name { get; private set; }

        public ConsumerParameterCapabilities Capabilities { get; private set; }
    }

    /// <summary>What a filter provider offers: one parameter and its chosen values.</summary>
    public interface ITransformableFilterValues
    {
        bool AllowMultipleValues { get; }

        bool AllowAllValue { get; }

        bool AllowEmptyValue { get; }

        string ParameterName { get; }

        ReadOnlyCollection<string> ParameterValues { get; }
    }

    /// <summary>What a filter consumer receives: the parameter and values, after it said which parameters it takes.</summary>
    public interface IFilterValues
    {
        string ParameterName { get; }

        ReadOnlyCollection<string> ParameterValues { get; }

        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    /// <summary>Gives a filter provider's values to a filter consumer under the consumer's parameter name.</summary>
    public class TransformableFilterValuesToFilterValuesTransformer : WebPartTransformer, IFilterValues
    {
        private ITransformableFilterValues provider;

        public string MappedConsumerParameterName { get; set; }

        public ReadOnlyCollection<ConsumerParameter> ConsumerParameters { get; private set; }

        public override object Transform(object providerData)
        {
            provider = (ITransformableFilterValues)providerData;
            return this;
        }

        public string ParameterName
        {
            get { return !string.IsNullOrEmpty(MappedConsumerParameterName) ? MappedConsumerParameterName : provider == null ? null : provider.ParameterName; }
        }

        public ReadOnlyCollection<string> ParameterValues
        {
            get { return provider == null ? null : provider.ParameterValues; }
        }

        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters)
        {
            ConsumerParameters = parameters;
        }
    }

    /// <summary>Gives a filter provider's first value to a parameters consumer as its mapped field.</summary>
    public class TransformableFilterValuesToParametersTransformer : ParametersTransformer
    {
        private ITransformableFilterValues provider;

        public override object Transform(object providerData)
        {
            provider = (ITransformableFilterValues)providerData;
            return this;
        }

        public override void GetParametersData(ParametersCallback callback)
        {
            Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
            if (provider != null && ConsumerFieldNames.Length > 0)
                values[ConsumerFieldNames[0]] = provider.ParameterValues == null ? null : provider.ParameterValues.FirstOrDefault();
            callback(values);
        }
    }

    /// <summary>SharePoint's row-to-parameters transformer: a list row's fields to a consumer's parameters.</summary>
    public class SPRowToParametersTransformer : RowToParametersTransformer
    {
    }
}
