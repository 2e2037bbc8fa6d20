// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Users, groups and role definitions of a site collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.SharePoint
{
    public class SPUser
    {
        /// <summary>The login of the default user: the WELTETIA_USER setting, else the farm administrator.</summary>
        public static string DefaultLoginName
        {
            get
            {
                string login = Environment.GetEnvironmentVariable("WELTETIA_USER");
                return string.IsNullOrEmpty(login) ? "i:0#.w|weltetia\\admin" : login;
            }
        }

        public SPUser(string loginName, string name, string email)
        {
            if (string.IsNullOrEmpty(loginName))
                throw new ArgumentException("A login name is needed.", "loginName");
            LoginName = loginName;
            Name = string.IsNullOrEmpty(name) ? AccountName(loginName) : name;
            Email = email ?? string.Empty;
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(loginName.ToLowerInvariant()));
                // In this stub the SID is built from a hash of the lowercased login, so a login
                // gets the same value on every run, unlike SharePoint, which takes the security
                // identifier of the real account.
                Sid = string.Format("S-1-5-21-{0}-{1}-{2}-{3}", BitConverter.ToUInt32(hash, 0), BitConverter.ToUInt32(hash, 4), BitConverter.ToUInt32(hash, 8), 1000 + (BitConverter.ToUInt16(hash, 12) % 9000));
            }
        }

        public int ID { get; internal set; }

        public string LoginName { get; private set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Sid { get; private set; }

        public bool IsSiteAdmin { get; set; }

        public SPSite ParentSite { get; internal set; }

        /// <summary>A token to open a site as this user.</summary>
        public SPUserToken UserToken
        {
            // This stub's token carries only the login name, whereas a SharePoint user token holds
            // the user's binary token data.
            get { return new SPUserToken(LoginName); }
        }

        public override string ToString()
        {
            return LoginName;
        }

        // "i:0#.w|domain\\user" -> "user"
        private static string AccountName(string loginName)
        {
            string name = loginName.Substring(loginName.LastIndexOf('|') + 1);
            return name.Substring(name.LastIndexOf('\\') + 1);
        }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly List<SPUser> users;
        private readonly Func<SPUser, bool> filter;

        internal SPUserCollection(List<SPUser> users, Func<SPUser, bool> filter)
        {
            this.users = users;
            this.filter = filter;
        }

        private List<SPUser> Items
        {
            get { return filter == null ? users : users.FindAll(u => filter(u)); }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public SPUser this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>The user with this login; an SPException when there is none.</summary>
        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = Find(loginName);
                if (user == null)
                    throw new SPException(string.Format("User cannot be found: {0}", loginName));
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = Items.Find(u => u.ID == id);
            if (user == null)
                throw new SPException(string.Format("User cannot be found: {0}", id));
            return user;
        }

        public bool Contains(string loginName)
        {
            return Find(loginName) != null;
        }

        private SPUser Find(string loginName)
        {
            return Items.Find(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Claimless(u.LoginName), loginName, StringComparison.OrdinalIgnoreCase));
        }

        private static string Claimless(string loginName)
        {
            return loginName.Substring(loginName.LastIndexOf('|') + 1);
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    /// <summary>Who a site object was opened as.</summary>
    public class SPUserToken
    {
        internal SPUserToken(string loginName)
        {
            LoginName = loginName;
        }

        internal string LoginName { get; private set; }
    }

    public class SPGroup
    {
        private readonly List<SPUser> users = new List<SPUser>();

        public SPGroup(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public SPUserCollection Users
        {
            get { return new SPUserCollection(users, null); }
        }

        public void AddUser(SPUser user)
        {
            if (!users.Contains(user))
                users.Add(user);
        }
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly List<SPGroup> groups;

        internal SPGroupCollection(List<SPGroup> groups)
        {
            this.groups = groups;
        }

        public int Count
        {
            get { return groups.Count; }
        }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                    throw new SPException(string.Format("Group cannot be found: {0}", name));
                return group;
            }
        }

        public void Add(string name)
        {
            groups.Add(new SPGroup(name));
        }

        public IEnumerator GetEnumerator()
        {
            return groups.GetEnumerator();
        }
    }

    public class SPRoleDefinition
    {
        public SPRoleDefinition(string name, SPBasePermissions basePermissions)
        {
            Name = name;
            BasePermissions = basePermissions;
        }

        public string Name { get; private set; }

        public SPBasePermissions BasePermissions { get; set; }
    }

    public class SPRoleDefinitionCollection : IEnumerable
    {
        private readonly List<SPRoleDefinition> roles;

        internal SPRoleDefinitionCollection(List<SPRoleDefinition> roles)
        {
            this.roles = roles;
        }

        public int Count
        {
            get { return roles.Count; }
        }

        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition role = roles.Find(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (role == null)
                    throw new SPException(string.Format("Role definition cannot be found: {0}", name));
                return role;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return roles.GetEnumerator();
        }
    }
}
