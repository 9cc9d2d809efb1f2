// Stand-in for SharePoint (assembly Microsoft.SharePoint): users, SharePoint groups, permission
// levels and role assignments, and the lookup of accounts in the directory stand-in. Not
// SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps users, SharePoint groups, permission levels and role assignments in in-memory lists,
    /// and looks up accounts in the Windows directory through
    /// System.DirectoryServices.AccountManagement. A user's access is decided by combining, with
    /// bitwise OR, the base permissions of every role assignment that reaches the user directly,
    /// through a SharePoint group or through a domain group. Nothing is written to a content
    /// database, so changes count as soon as they are made. SPBasePermissions lists only some of
    /// SharePoint's permission flags.
    /// </summary>
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0x0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        ManageLists = 0x800,
        ViewPages = 0x20000,
        Open = 0x10000,
        ManageWeb = 0x40000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public enum SPRoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }

    /// <summary>An account as the directory stand-in knows it.</summary>
    internal sealed class SPDirectoryEntry
    {
        internal string LoginName;
        internal string DisplayName;
        internal string Email;
        internal string Sid;
        internal bool IsGroup;

        /// <summary>Finds a user or group by "DOMAIN\account", account, name, SID or e-mail; null if none.</summary>
        internal static SPDirectoryEntry Resolve(string value)
        {
            string domain = value.Contains("\\") ? value.Substring(0, value.IndexOf('\\')) : null;
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domain))
            {
                Principal principal;
                try
                {
                    principal = Principal.FindByIdentity(context, value);
                }
                catch (PrincipalServerDownException)
                {
                    return null;
                }
                if (principal == null)
                {
                    return null;
                }
                string dns = principal.UserPrincipalName.Substring(principal.UserPrincipalName.IndexOf('@') + 1);
                SPDirectoryEntry entry = new SPDirectoryEntry();
                entry.LoginName = (domain ?? dns.Split('.')[0]).ToUpperInvariant() + "\\" + principal.SamAccountName.ToLowerInvariant();
                entry.DisplayName = principal.DisplayName;
                UserPrincipal user = principal as UserPrincipal;
                entry.Email = user != null ? user.EmailAddress ?? string.Empty : string.Empty;
                entry.Sid = principal.Sid.Value;
                entry.IsGroup = principal is GroupPrincipal;
                return entry;
            }
        }
    }

    public abstract class SPPrincipal : SPMember
    {
        internal readonly SPSite site;

        internal SPPrincipal(SPSite site, int id, string name)
        {
            this.site = site;
            this.ID = id;
            this.Name = name;
        }

        public int ID { get; private set; }

        public string Name { get; set; }

        public SPWeb ParentWeb
        {
            get { return this.site.RootWeb; }
        }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(SPSite site, int id, string login, string name, string email, string sid, bool isDomainGroup) : base(site, id, name)
        {
            this.LoginName = login;
            this.Email = email;
            this.Sid = sid;
            this.IsDomainGroup = isDomainGroup;
        }

        public string LoginName { get; private set; }

        public string Email { get; set; }

        public string Sid { get; private set; }

        public bool IsDomainGroup { get; private set; }

        public bool IsSiteAdmin { get; set; }

        public SPGroupCollection Groups
        {
            get { return new SPGroupCollection(this.site.RootWeb, this.site.groups.Where(g => g.members.Contains(this)).ToList()); }
        }

        /// <summary>True when the account is this user, a group that holds it, or a domain group it belongs to.</summary>
        internal bool IsOrContains(SPUser user)
        {
            if (this == user)
            {
                return true;
            }
            if (!this.IsDomainGroup)
            {
                return false;
            }
            using (PrincipalContext context = new PrincipalContext(ContextType.Domain))
            {
                GroupPrincipal group = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, this.Sid);
                return group != null && group.GetMembers(true).Any(m => string.Equals(m.Sid.Value, user.Sid, StringComparison.OrdinalIgnoreCase));
            }
        }

        public override string ToString()
        {
            return this.LoginName;
        }
    }

    public sealed class SPUserCollection : IEnumerable<SPUser>
    {
        private readonly List<SPUser> users;

        internal SPUserCollection(List<SPUser> users)
        {
            this.users = users;
        }

        public int Count
        {
            get { return this.users.Count; }
        }

        public SPUser this[int index]
        {
            get { return this.users[index]; }
        }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = this.users.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                {
                    throw new SPException("User cannot be found.");
                }
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = this.users.FirstOrDefault(u => u.ID == id);
            if (user == null)
            {
                throw new SPException("User cannot be found.");
            }
            return user;
        }

        public IEnumerator<SPUser> GetEnumerator()
        {
            return this.users.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class SPGroup : SPPrincipal
    {
        internal readonly List<SPUser> members = new List<SPUser>();

        internal SPGroup(SPSite site, int id, string name, SPUser owner, string description) : base(site, id, name)
        {
            this.Owner = owner;
            this.Description = description;
        }

        public SPPrincipal Owner { get; set; }

        public string Description { get; set; }

        public SPUserCollection Users
        {
            get { return new SPUserCollection(this.members.ToList()); }
        }

        public void AddUser(SPUser user)
        {
            if (!this.members.Contains(user))
            {
                this.members.Add(user);
            }
        }

        public void RemoveUser(SPUser user)
        {
            this.members.Remove(user);
        }

        /// <summary>
        /// Empty in this stub, so a changed Name, Owner or Description already counts on the
        /// in-memory group, where SharePoint saves such property changes only when Update is
        /// called.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPGroupCollection : IEnumerable<SPGroup>
    {
        private readonly SPWeb web;
        private readonly List<SPGroup> groups;

        internal SPGroupCollection(SPWeb web, List<SPGroup> groups)
        {
            this.web = web;
            this.groups = groups;
        }

        public int Count
        {
            get { return this.groups.Count; }
        }

        public SPGroup this[int index]
        {
            get { return this.groups[index]; }
        }

        public SPGroup this[string name]
        {
            get
            {
                SPGroup group = this.groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                {
                    throw new SPException("Group cannot be found.");
                }
                return group;
            }
        }

        public SPGroup GetByID(int id)
        {
            SPGroup group = this.groups.FirstOrDefault(g => g.ID == id);
            if (group == null)
            {
                throw new SPException("Group cannot be found.");
            }
            return group;
        }

        /// <summary>Creates a SharePoint group in the site collection.</summary>
        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            SPSite site = this.web.Site;
            if (site.groups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException("The specified name is already in use.");
            }
            // An owner passed as an SPGroup ends up null here because of the cast to SPUser,
            // whereas SharePoint accepts a group as the owner of a group.
            SPGroup group = new SPGroup(site, site.nextPrincipalId[0]++, name, owner as SPUser, description);
            if (defaultUser != null)
            {
                group.AddUser(defaultUser);
            }
            site.groups.Add(group);
        }

        public IEnumerator<SPGroup> GetEnumerator()
        {
            return this.groups.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>A member of a group: a user.</summary>
    public abstract class SPMember
    {
    }

    public class SPRoleDefinition
    {
        public SPRoleDefinition()
        {
        }

        /// <summary>A copy of another permission level.</summary>
        public SPRoleDefinition(SPRoleDefinition roleDefinition)
        {
            this.BasePermissions = roleDefinition.BasePermissions;
            this.Type = SPRoleType.None;
        }

        internal SPRoleDefinition(string name, SPRoleType type, SPBasePermissions permissions)
        {
            this.Name = name;
            this.Type = type;
            this.BasePermissions = permissions;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public SPRoleType Type { get; private set; }

        public SPBasePermissions BasePermissions { get; set; }

        /// <summary>
        /// Empty in this stub, so a changed name, description or permission set counts at once,
        /// where SharePoint saves a permission level's changes only when Update is called.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPRoleDefinitionCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> definitions;

        internal SPRoleDefinitionCollection(List<SPRoleDefinition> definitions)
        {
            this.definitions = definitions;
        }

        public int Count
        {
            get { return this.definitions.Count; }
        }

        public SPRoleDefinition this[string name]
        {
            get
            {
                SPRoleDefinition definition = this.definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
                if (definition == null)
                {
                    throw new SPException("Permission level cannot be found.");
                }
                return definition;
            }
        }

        public SPRoleDefinition GetByType(SPRoleType roleType)
        {
            SPRoleDefinition definition = this.definitions.FirstOrDefault(d => d.Type == roleType);
            if (definition == null)
            {
                throw new SPException("Permission level cannot be found.");
            }
            return definition;
        }

        public void Add(SPRoleDefinition role)
        {
            if (this.definitions.Any(d => string.Equals(d.Name, role.Name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException("A permission level with this name already exists.");
            }
            this.definitions.Add(role);
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            return this.definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class SPRoleDefinitionBindingCollection : IEnumerable<SPRoleDefinition>
    {
        private readonly List<SPRoleDefinition> bindings = new List<SPRoleDefinition>();

        public int Count
        {
            get { return this.bindings.Count; }
        }

        public void Add(SPRoleDefinition roleDefinition)
        {
            if (!this.bindings.Contains(roleDefinition))
            {
                this.bindings.Add(roleDefinition);
            }
        }

        public IEnumerator<SPRoleDefinition> GetEnumerator()
        {
            return this.bindings.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal principal)
        {
            this.Member = principal;
            this.RoleDefinitionBindings = new SPRoleDefinitionBindingCollection();
        }

        public SPPrincipal Member { get; private set; }

        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; private set; }

        internal bool AppliesTo(SPUser user)
        {
            SPUser member = this.Member as SPUser;
            if (member != null)
            {
                return member.IsOrContains(user);
            }
            SPGroup group = this.Member as SPGroup;
            return group != null && group.members.Any(m => m.IsOrContains(user));
        }
    }

    public sealed class SPRoleAssignmentCollection : IEnumerable<SPRoleAssignment>
    {
        private readonly object owner;
        private readonly List<SPRoleAssignment> assignments = new List<SPRoleAssignment>();

        internal SPRoleAssignmentCollection(object owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return this.assignments.Count; }
        }

        public SPRoleAssignment this[int index]
        {
            get { return this.assignments[index]; }
        }

        public void Add(SPRoleAssignment roleAssignment)
        {
            SPRoleAssignment existing = this.assignments.FirstOrDefault(a => a.Member == roleAssignment.Member);
            if (existing != null)
            {
                foreach (SPRoleDefinition definition in roleAssignment.RoleDefinitionBindings)
                {
                    existing.RoleDefinitionBindings.Add(definition);
                }
                return;
            }
            this.assignments.Add(roleAssignment);
        }

        public void Remove(int index)
        {
            this.assignments.RemoveAt(index);
        }

        public void Remove(SPPrincipal principal)
        {
            this.assignments.RemoveAll(a => a.Member == principal);
        }

        internal void CopyFrom(SPRoleAssignmentCollection other)
        {
            foreach (SPRoleAssignment assignment in other.assignments)
            {
                SPRoleAssignment copy = new SPRoleAssignment(assignment.Member);
                foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings)
                {
                    copy.RoleDefinitionBindings.Add(definition);
                }
                this.assignments.Add(copy);
            }
        }

        /// <summary>True when the user is a site collection administrator or some assignment grants all these permissions.</summary>
        internal bool Grants(SPUser user, SPBasePermissions permissions)
        {
            if (user.IsSiteAdmin)
            {
                return true;
            }
            SPBasePermissions granted = SPBasePermissions.EmptyMask;
            foreach (SPRoleAssignment assignment in this.assignments.Where(a => a.AppliesTo(user)))
            {
                foreach (SPRoleDefinition definition in assignment.RoleDefinitionBindings)
                {
                    granted |= definition.BasePermissions;
                }
            }
            return (granted & permissions) == permissions;
        }

        public IEnumerator<SPRoleAssignment> GetEnumerator()
        {
            return this.assignments.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
