// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The user profile service: the farm's user profiles, each a set of named property values kept
// in memory, which the host seeds per user.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager
    {
        // The farm's profiles by account name ("domain\user"): property name -> value.
        private static readonly Dictionary<string, Dictionary<string, object>> Profiles = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

        public UserProfileManager(SPServiceContext serviceContext)
        {
        }

        /// <summary>The profiles' properties: AccountName and every property a profile holds.</summary>
        public PropertyCollection Properties
        {
            get { return new PropertyCollection(new[] { "AccountName" }.Concat(Profiles.Values.SelectMany(p => p.Keys)).Distinct(StringComparer.OrdinalIgnoreCase)); }
        }

        public bool UserExists(string accountName)
        {
            return Profiles.ContainsKey(AccountName(accountName));
        }

        /// <summary>The profile of the account (a claims login or "domain\user").</summary>
        public UserProfile GetUserProfile(string accountName)
        {
            Dictionary<string, object> values;
            if (!Profiles.TryGetValue(AccountName(accountName), out values))
                throw new UserNotFoundException(string.Format("User Not Found: Could not load profile data from the database for {0}.", accountName));
            return new UserProfile(values);
        }

        /// <summary>A new profile of the account, holding its AccountName.</summary>
        public UserProfile CreateUserProfile(string accountName)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            values["AccountName"] = AccountName(accountName);
            Profiles[AccountName(accountName)] = values;
            return new UserProfile(values);
        }

        // "i:0#.w|domain\user" -> "domain\user"
        private static string AccountName(string loginName)
        {
            return loginName.Substring(loginName.LastIndexOf('|') + 1);
        }
    }

    public class UserProfile
    {
        private readonly Dictionary<string, object> values;

        internal UserProfile(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public UserProfileValueCollection this[string propertyName]
        {
            get { return new UserProfileValueCollection(values, propertyName); }
        }
    }

    public class UserProfileValueCollection
    {
        private readonly Dictionary<string, object> values;
        private readonly string propertyName;

        internal UserProfileValueCollection(Dictionary<string, object> values, string propertyName)
        {
            this.values = values;
            this.propertyName = propertyName;
        }

        /// <summary>The property's value in the profile; null when it holds none.</summary>
        public object Value
        {
            get
            {
                object value;
                return values.TryGetValue(propertyName, out value) ? value : null;
            }
            set { values[propertyName] = value; }
        }
    }

    public class PropertyCollection : IEnumerable
    {
        private readonly List<Property> properties;

        internal PropertyCollection(IEnumerable<string> names)
        {
            properties = names.Select(n => new Property(n)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class Property
    {
        internal Property(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class UserNotFoundException : Exception
    {
        public UserNotFoundException(string message)
            : base(message)
        {
        }
    }
}
