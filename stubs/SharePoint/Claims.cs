// Stand-in for SharePoint (assembly Microsoft.SharePoint): claims encoding and the Active
// Directory claim provider (over the directory stand-in), the service context and the service host
// set-up. The farm's web applications use classic (Windows) logins. Not SharePoint's own code; see
// the README.
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.ServiceModel;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint.Administration.Claims
{
    public class SPClaim
    {
        public SPClaim(string claimType, string value, string valueType, string originalIssuer)
        {
            this.ClaimType = claimType;
            this.Value = value;
            this.ValueType = valueType;
            this.OriginalIssuer = originalIssuer;
        }

        public string ClaimType { get; private set; }

        public string Value { get; private set; }

        public string ValueType { get; private set; }

        public string OriginalIssuer { get; private set; }
    }

    /// <summary>Encodes and decodes identity claims in SharePoint's "i:0#.w|value" form.</summary>
    public sealed class SPClaimProviderManager
    {
        internal const string UserLogonName = "http://schemas.microsoft.com/sharepoint/2009/08/claims/userlogonname";
        internal const string GroupSid = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid";
        private static readonly SPClaimProviderManager local = new SPClaimProviderManager();

        private SPClaimProviderManager()
        {
        }

        public static SPClaimProviderManager Local
        {
            get { return local; }
        }

        /// <summary>True for "i:0#.w|account" (a user) and "c:0+.w|sid" (a group).</summary>
        public static bool IsEncodedClaim(string value)
        {
            return value != null && value.Length > 6 && (value.StartsWith("i:0", StringComparison.Ordinal) || value.StartsWith("c:0", StringComparison.Ordinal))
                && value.IndexOf('|') > 3;
        }

        public SPClaim DecodeClaim(string encodedValue)
        {
            if (!IsEncodedClaim(encodedValue))
            {
                throw new ArgumentException("The value " + encodedValue + " is not an encoded claim.");
            }
            string value = encodedValue.Substring(encodedValue.IndexOf('|') + 1);
            string type = encodedValue[3] == '#' ? UserLogonName : GroupSid;
            return new SPClaim(type, value, "http://www.w3.org/2001/XMLSchema#string", "Windows");
        }
    }

    public abstract class SPClaimProvider
    {
        protected SPClaimProvider(string displayName)
        {
            this.DisplayName = displayName;
        }

        public string DisplayName { get; private set; }

        public abstract PickerEntity[] Resolve(Uri context, string[] entityTypes, SPClaim resolveInput);
    }

    /// <summary>Resolves claims against the directory: a group SID claim gives the group as a security group or distribution list.</summary>
    public class SPActiveDirectoryClaimProvider : SPClaimProvider
    {
        public SPActiveDirectoryClaimProvider(string displayName) : base(displayName)
        {
        }

        public override PickerEntity[] Resolve(Uri context, string[] entityTypes, SPClaim resolveInput)
        {
            using (PrincipalContext directory = new PrincipalContext(ContextType.Domain))
            {
                Principal principal = resolveInput.ClaimType == SPClaimProviderManager.GroupSid
                    ? Principal.FindByIdentity(directory, IdentityType.Sid, resolveInput.Value)
                    : Principal.FindByIdentity(directory, resolveInput.Value);
                if (principal == null)
                {
                    return new PickerEntity[0];
                }
                GroupPrincipal group = principal as GroupPrincipal;
                PickerEntity entity = new PickerEntity();
                entity.Key = principal.Sid.Value;
                entity.DisplayText = principal.DisplayName;
                entity.EntityType = group == null ? "User" : (group.IsSecurityGroup == false ? "DL" : "SecGroup");
                entity.IsResolved = true;
                return new[] { entity };
            }
        }
    }
}

namespace Microsoft.SharePoint
{
    public enum SPServiceAuthenticationMode
    {
        Windows = 0,
        Claims = 1
    }

    /// <summary>
    /// Sets up a service application's WCF host. Claims authentication is SharePoint's; the
    /// stand-in leaves the host as its configuration made it.
    /// </summary>
    public static class SPServiceHostOperations
    {
        public static void Configure(ServiceHostBase serviceHost, SPServiceAuthenticationMode authenticationMode)
        {
        }
    }

    /// <summary>The service application proxies a site uses: those of the farm's default proxy group.</summary>
    public sealed class SPServiceContext
    {
        private SPServiceContext(SPSite site)
        {
            this.Site = site;
        }

        internal SPSite Site { get; private set; }

        public static SPServiceContext Current
        {
            get
            {
                SPContext context = SPContext.Current;
                return new SPServiceContext(context == null ? null : context.Site);
            }
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext(site);
        }

        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return SPServiceApplicationProxyGroup.Default.Proxies.FirstOrDefault(p => serviceApplicationProxyType.IsInstanceOfType(p));
        }
    }
}
