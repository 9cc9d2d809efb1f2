// Stand-in for System.DirectoryServices.AccountManagement (Active Directory), which Mono does not
// ship. Its directory of users, security groups and distribution lists is the <Directory> section of
// the farm file that the setting ZENVERA_FARM_FILE names. Not Microsoft's code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalException : Exception
    {
        public PrincipalException(string message) : base(message)
        {
        }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message) : base(message)
        {
        }
    }

    /// <summary>The directory as the farm file describes it: one domain with its users and groups.</summary>
    internal sealed class Directory
    {
        private static Directory loaded;
        private static string loadedFrom;
        private static DateTime loadedStamp;

        internal string Domain;
        internal string DnsName;
        internal readonly List<XElement> Entries = new List<XElement>();

        internal static Directory Current
        {
            get
            {
                string file = Environment.GetEnvironmentVariable("ZENVERA_FARM_FILE");
                if (string.IsNullOrEmpty(file))
                {
                    file = ConfigurationManager.AppSettings["ZENVERA_FARM_FILE"];
                }
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    throw new PrincipalServerDownException("The server could not be contacted: no farm file names a directory (ZENVERA_FARM_FILE).");
                }
                lock (typeof(Directory))
                {
                    DateTime stamp = File.GetLastWriteTimeUtc(file);
                    if (loaded == null || loadedFrom != file || loadedStamp != stamp)
                    {
                        loaded = Load(file);
                        loadedFrom = file;
                        loadedStamp = stamp;
                    }
                    return loaded;
                }
            }
        }

        private static Directory Load(string file)
        {
            XElement root = XElement.Load(file).Element("Directory");
            if (root == null)
            {
                throw new PrincipalServerDownException("The farm file " + file + " has no <Directory> section.");
            }
            Directory directory = new Directory();
            directory.Domain = (string)root.Attribute("Domain");
            directory.DnsName = (string)root.Attribute("DnsName") ?? directory.Domain.ToLowerInvariant() + ".local";
            directory.Entries.AddRange(root.Elements().Where(e => e.Name == "User" || e.Name == "Group"));
            return directory;
        }

        /// <summary>
        /// Any Machine context, and any context with no name, is answered by this one domain
        /// directory. So a Machine context sees domain users here, unlike the real class, whose
        /// machine context reads the computer's local accounts.
        /// </summary>
        internal bool Answers(PrincipalContext context)
        {
            return context.ContextType == ContextType.Machine || string.IsNullOrEmpty(context.Name)
                || string.Equals(context.Name, this.Domain, StringComparison.OrdinalIgnoreCase)
                || string.Equals(context.Name, this.DnsName, StringComparison.OrdinalIgnoreCase);
        }

        internal XElement Find(IdentityType? type, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            string sam = value;
            int slash = value.IndexOf('\\');
            if (slash >= 0)
            {
                if (!string.Equals(value.Substring(0, slash), this.Domain, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                sam = value.Substring(slash + 1);
            }
            Func<XElement, bool> match;
            switch (type)
            {
                case IdentityType.Sid:
                    match = e => string.Equals((string)e.Attribute("Sid"), value, StringComparison.OrdinalIgnoreCase);
                    break;
                case IdentityType.Name:
                    match = e => string.Equals((string)e.Attribute("Name"), value, StringComparison.OrdinalIgnoreCase);
                    break;
                case IdentityType.SamAccountName:
                    match = e => string.Equals((string)e.Attribute("Sam"), sam, StringComparison.OrdinalIgnoreCase);
                    break;
                case IdentityType.UserPrincipalName:
                    match = e => string.Equals(this.Upn(e), value, StringComparison.OrdinalIgnoreCase);
                    break;
                case IdentityType.DistinguishedName:
                    match = e => string.Equals(this.DistinguishedName(e), value, StringComparison.OrdinalIgnoreCase);
                    break;
                case null:
                    match = e => string.Equals((string)e.Attribute("Sid"), value, StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)e.Attribute("Sam"), sam, StringComparison.OrdinalIgnoreCase)
                        || string.Equals((string)e.Attribute("Name"), value, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(this.Upn(e), value, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(this.DistinguishedName(e), value, StringComparison.OrdinalIgnoreCase);
                    break;
                // Guid lookups throw NotSupportedException in this stub, while the real
                // FindByIdentity accepts IdentityType.Guid.
                default:
                    throw new NotSupportedException("Identity type " + type + " is not kept by the directory.");
            }
            List<XElement> found = this.Entries.Where(match).ToList();
            if (found.Count > 1)
            {
                throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
            }
            return found.FirstOrDefault();
        }

        internal string Upn(XElement entry)
        {
            return (string)entry.Attribute("Sam") + "@" + this.DnsName;
        }

        internal string DistinguishedName(XElement entry)
        {
            return "CN=" + (string)entry.Attribute("Name") + ",CN=Users," + string.Join(",", this.DnsName.Split('.').Select(p => "DC=" + p));
        }
    }

    public class MultipleMatchesException : PrincipalException
    {
        public MultipleMatchesException(string message) : base(message)
        {
        }
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        /// <summary>
        /// The constructor contacts nothing. A missing farm file or an unknown domain raises
        /// PrincipalServerDownException only when a lookup first reads Directory, whereas the real
        /// constructor for a domain context fails at once when no server answers.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name)
        {
            this.ContextType = contextType;
            this.Name = name;
        }

        public ContextType ContextType { get; private set; }

        public string Name { get; private set; }

        internal Directory Directory
        {
            get
            {
                Directory directory = Directory.Current;
                if (!directory.Answers(this))
                {
                    throw new PrincipalServerDownException("The server could not be contacted: no directory answers for " + this.Name + ".");
                }
                return directory;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the real one releases the context's directory
        /// connection.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        internal XElement entry;

        public PrincipalContext Context { get; internal set; }

        public string SamAccountName
        {
            get { return (string)this.entry.Attribute("Sam"); }
        }

        public string Name
        {
            get { return (string)this.entry.Attribute("Name"); }
        }

        /// <summary>
        /// DisplayName returns the same Name attribute as Name. The real property reads the
        /// separate display name, which may differ or be null.
        /// </summary>
        public string DisplayName
        {
            get { return (string)this.entry.Attribute("Name"); }
        }

        /// <summary>
        /// The UPN is always built as Sam@DnsName rather than read from the entry, so it is never
        /// null here as the real property can be.
        /// </summary>
        public string UserPrincipalName
        {
            get { return this.Context.Directory.Upn(this.entry); }
        }

        /// <summary>
        /// Every entry is placed in CN=Users under the domain's DC parts: name X with DnsName
        /// corp.local gives CN=X,CN=Users,DC=corp,DC=local. The real value is the entry's actual
        /// location in the directory.
        /// </summary>
        public string DistinguishedName
        {
            get { return this.Context.Directory.DistinguishedName(this.entry); }
        }

        public SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier((string)this.entry.Attribute("Sid")); }
        }

        /// <summary>The directory class of the principal: "user" or "group".</summary>
        public string StructuralObjectClass
        {
            get { return this.entry.Name == "User" ? "user" : "group"; }
        }

        internal static Principal Wrap(PrincipalContext context, XElement entry)
        {
            if (entry == null)
            {
                return null;
            }
            Principal principal = entry.Name == "User" ? (Principal)new UserPrincipal() : new GroupPrincipal();
            principal.entry = entry;
            principal.Context = context;
            return principal;
        }

        public static Principal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Wrap(context, context.Directory.Find(null, identityValue));
        }

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Wrap(context, context.Directory.Find(identityType, identityValue));
        }

        public override string ToString()
        {
            return this.Name;
        }

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        public string EmailAddress
        {
            get { return (string)this.entry.Attribute("Email"); }
        }

        public bool? Enabled
        {
            get { return (bool?)this.entry.Attribute("Enabled") ?? true; }
        }

        public static new UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Principal.FindByIdentity(context, identityValue) as UserPrincipal;
        }

        public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Principal.FindByIdentity(context, identityType, identityValue) as UserPrincipal;
        }
    }

    public class GroupPrincipal : Principal
    {
        /// <summary>False for a distribution list.</summary>
        public bool? IsSecurityGroup
        {
            get { return (bool?)this.entry.Attribute("Security") ?? true; }
        }

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return Principal.FindByIdentity(context, identityValue) as GroupPrincipal;
        }

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return Principal.FindByIdentity(context, identityType, identityValue) as GroupPrincipal;
        }

        public PrincipalSearchResult<Principal> GetMembers()
        {
            return this.GetMembers(false);
        }

        /// <summary>The group's members; recursively, the users of nested groups in place of the groups.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            Directory directory = this.Context.Directory;
            List<Principal> members = new List<Principal>();
            HashSet<XElement> seen = new HashSet<XElement> { this.entry };
            this.Collect(directory, this.entry, recursive, members, seen);
            return new PrincipalSearchResult<Principal>(members);
        }

        private void Collect(Directory directory, XElement group, bool recursive, List<Principal> members, HashSet<XElement> seen)
        {
            foreach (XElement member in group.Elements("Member"))
            {
                XElement entry = directory.Find(IdentityType.SamAccountName, (string)member.Attribute("Sam"));
                if (entry == null || !seen.Add(entry))
                {
                    continue;
                }
                if (recursive && entry.Name == "Group")
                {
                    this.Collect(directory, entry, true, members, seen);
                }
                else
                {
                    members.Add(Wrap(this.Context, entry));
                }
            }
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
