using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint.Administration;

namespace Zenvera.Service
{
    // This string GUID should never change -- it ties the stored object to your code.
    [Guid("47C5D4EF-A672-4A34-9426-164D14B0E976")]
    class ServiceApplicationInstanceNames : SPPersistedObject
    {
        /// <summary>
        /// Stored objects are found under their parent by this name. Changing it stops earlier
        /// saved data from being found.
        /// </summary>
        public const string Name = "lsaServiceApplicationInstanceNames";

        /// <summary>
        /// Only fields marked [Persisted] are saved with the object.
        /// </summary>
        [Persisted]
        public List<string> InstanceNames;
        
        //Default constructor needed for deserialization
        public ServiceApplicationInstanceNames()
        { }
        
        //Constructor used from the parent object
        public ServiceApplicationInstanceNames(SPPersistedObject parent) :
            base(ServiceApplicationInstanceNames.Name, parent)
        {
            // Only this constructor creates the list. After the default constructor it stays null
            // until deserialisation fills it.
            InstanceNames = new List<string>();
        }
    }
}
