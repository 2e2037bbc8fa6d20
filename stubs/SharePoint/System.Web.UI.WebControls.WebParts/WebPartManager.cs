// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The web part types that Mono's System.Web lacks and the project uses: the page's web part
// manager, connections, the connection point attributes and the row-to-parameters transformer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web.UI;

namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>The web part manager of a page: the parts on it, their connections and deletion.</summary>
    public class WebPartManager : Control
    {
        private static readonly object ItemKey = new object();
        private readonly List<WebPart> webParts = new List<WebPart>();
        private readonly List<WebPartConnection> connections = new List<WebPartConnection>();

        public event WebPartEventHandler WebPartAdded;

        public event WebPartEventHandler WebPartDeleted;

        public WebPartCollection WebParts
        {
            get { return new WebPartCollection(webParts); }
        }

        /// <summary>
        /// Returns the stub's own modifiable list, unlike ASP.NET, whose Connections property is a
        /// WebPartConnectionCollection.
        /// </summary>
        public IList<WebPartConnection> Connections
        {
            get { return connections; }
        }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            if (page == null)
                throw new ArgumentNullException("page");
            return page.Items[ItemKey] as WebPartManager;
        }

        /// <summary>Registers this manager as the page's one.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Register(Page);
        }

        internal void Register(Page page)
        {
            if (page == null)
                return;
            WebPartManager existing = GetCurrentWebPartManager(page);
            if (existing != null && existing != this)
                throw new InvalidOperationException("Only one WebPartManager can be on a page.");
            page.Items[ItemKey] = this;
        }

        /// <summary>Puts a part on the page (the caller adds the control to its zone).</summary>
        public virtual void AddWebPart(WebPart webPart)
        {
            if (!webParts.Contains(webPart))
            {
                webParts.Add(webPart);
                OnWebPartAdded(new WebPartEventArgs(webPart));
            }
        }

        public virtual void DeleteWebPart(WebPart webPart)
        {
            if (!webParts.Remove(webPart))
                throw new ArgumentException("The web part is not on this page.", "webPart");
            connections.RemoveAll(c => c.Provider == webPart || c.Consumer == webPart);
            if (webPart.Parent != null)
                webPart.Parent.Controls.Remove(webPart);
            OnWebPartDeleted(new WebPartEventArgs(webPart));
        }

        /// <summary>Connects two parts: the provider's object (through the transformer, if any) is handed to the consumer's connection method.</summary>
        public virtual WebPartConnection ConnectWebParts(WebPart provider, string providerConnectionPointID, WebPart consumer, string consumerConnectionPointID, WebPartTransformer transformer)
        {
            // This stub checks no argument and no connection point, and takes connection point IDs
            // as strings; ASP.NET's ConnectWebParts takes ProviderConnectionPoint and
            // ConsumerConnectionPoint objects and throws ArgumentNullException for a null provider
            // or consumer.
            WebPartConnection connection = new WebPartConnection
            {
                ID = "c" + (connections.Count + 1),
                Provider = provider,
                ProviderConnectionPointID = providerConnectionPointID,
                Consumer = consumer,
                ConsumerConnectionPointID = consumerConnectionPointID,
                Transformer = transformer
            };
            connections.Add(connection);
            return connection;
        }

        /// <summary>Hands each connection's provider object to its consumer.</summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The stub activates connections during the manager's own Load, while ASP.NET
            // activates them later, at the page's LoadComplete.
            foreach (WebPartConnection connection in connections)
                connection.Activate();
        }

        protected virtual void OnWebPartAdded(WebPartEventArgs e)
        {
            if (WebPartAdded != null)
                WebPartAdded(this, e);
        }

        protected virtual void OnWebPartDeleted(WebPartEventArgs e)
        {
            if (WebPartDeleted != null)
                WebPartDeleted(this, e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    public sealed class WebPartCollection : ReadOnlyCollectionBase
    {
        public WebPartCollection()
        {
        }

        public WebPartCollection(ICollection webParts)
        {
            if (webParts != null)
                foreach (WebPart part in webParts)
                    InnerList.Add(part);
        }

        public WebPart this[int index]
        {
            get { return (WebPart)InnerList[index]; }
        }

        public WebPart this[string id]
        {
            get { return InnerList.Cast<WebPart>().FirstOrDefault(p => string.Equals(p.ID, id, StringComparison.OrdinalIgnoreCase)); }
        }

        public bool Contains(WebPart webPart)
        {
            return InnerList.Contains(webPart);
        }
    }

    /// <summary>A connection between a provider part and a consumer part.</summary>
    public class WebPartConnection
    {
        public string ID { get; set; }

        public WebPart Provider { get; set; }

        public string ProviderID
        {
            get { return Provider == null ? null : Provider.ID; }
        }

        public string ProviderConnectionPointID { get; set; }

        public WebPart Consumer { get; set; }

        public string ConsumerID
        {
            get { return Consumer == null ? null : Consumer.ID; }
        }

        public string ConsumerConnectionPointID { get; set; }

        public WebPartTransformer Transformer { get; set; }

        public bool IsActive { get; private set; }

        // Calls the provider's [ConnectionProvider] method and hands its object to the consumer's [ConnectionConsumer] method.
        internal void Activate()
        {
            System.Reflection.MethodInfo provide = FindPoint<ConnectionProviderAttribute>(Provider, ProviderConnectionPointID, a => a.ID);
            System.Reflection.MethodInfo consume = FindPoint<ConnectionConsumerAttribute>(Consumer, ConsumerConnectionPointID, a => a.ID);
            if (provide == null || consume == null)
                return;
            object data = provide.Invoke(Provider, null);
            if (Transformer != null)
                data = Transformer.Transform(data);
            consume.Invoke(Consumer, new[] { data });
            IsActive = true;
        }

        private static System.Reflection.MethodInfo FindPoint<T>(WebPart part, string id, Func<T, string> idOf) where T : Attribute
        {
            if (part == null)
                return null;
            foreach (System.Reflection.MethodInfo method in part.GetType().GetMethods())
            {
                T attribute = (T)Attribute.GetCustomAttribute(method, typeof(T));
                if (attribute != null && (string.IsNullOrEmpty(id) || string.Equals(idOf(attribute), id, StringComparison.OrdinalIgnoreCase)))
                    return method;
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionProviderAttribute : Attribute
    {
        public ConnectionProviderAttribute(string displayName)
            : this(displayName, "default")
        {
        }

        public ConnectionProviderAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public ConnectionProviderAttribute(string displayName, Type connectionPointType)
            : this(displayName)
        {
            ConnectionPointType = connectionPointType;
        }

        public Type ConnectionPointType { get; private set; }

        public string DisplayName { get; private set; }

        public string ID { get; private set; }

        public bool AllowsMultipleConnections { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConnectionConsumerAttribute : Attribute
    {
        public ConnectionConsumerAttribute(string displayName)
            : this(displayName, "default")
        {
        }

        public ConnectionConsumerAttribute(string displayName, string id)
        {
            DisplayName = displayName;
            ID = id;
        }

        public string DisplayName { get; private set; }

        public string ID { get; private set; }

        public bool AllowsMultipleConnections { get; set; }
    }

    /// <summary>Turns the object a provider gives into the interface a consumer takes.</summary>
    public abstract class WebPartTransformer
    {
        public abstract object Transform(object providerData);
    }

    /// <summary>What the transformers to a parameters consumer share: the field mapping and the consumer's schema.</summary>
    public abstract class ParametersTransformer : WebPartTransformer, IWebPartParameters
    {
        private PropertyDescriptorCollection consumerSchema;

        protected ParametersTransformer()
        {
            ProviderFieldNames = new string[0];
            ConsumerFieldNames = new string[0];
        }

        public string[] ProviderFieldNames { get; set; }

        public string[] ConsumerFieldNames { get; set; }

        /// <summary>The consumer's schema, limited to the mapped fields.</summary>
        public PropertyDescriptorCollection Schema
        {
            get
            {
                if (consumerSchema == null)
                    return PropertyDescriptorCollection.Empty;
                return new PropertyDescriptorCollection(consumerSchema.Cast<PropertyDescriptor>()
                    .Where(p => ConsumerFieldNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToArray());
            }
        }

        public void SetConsumerSchema(PropertyDescriptorCollection schema)
        {
            consumerSchema = schema;
        }

        public abstract void GetParametersData(ParametersCallback callback);
    }

    /// <summary>Gives a provider's row to a parameters consumer, field by field.</summary>
    public class RowToParametersTransformer : ParametersTransformer
    {
        private IWebPartRow provider;

        public override object Transform(object providerData)
        {
            provider = (IWebPartRow)providerData;
            return this;
        }

        public override void GetParametersData(ParametersCallback callback)
        {
            if (provider == null)
            {
                callback(null);
                return;
            }
            provider.GetRowData(row => callback(MapRow(row, provider.Schema, ProviderFieldNames, ConsumerFieldNames)));
        }

        // consumer field -> value of the mapped provider field of the row.
        internal static IDictionary MapRow(object row, PropertyDescriptorCollection schema, string[] providerFields, string[] consumerFields)
        {
            Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < consumerFields.Length && i < providerFields.Length; i++)
            {
                PropertyDescriptor property = schema == null ? null : schema.Find(providerFields[i], true);
                values[consumerFields[i]] = row == null || property == null ? null : property.GetValue(row);
            }
            return values;
        }
    }
}
