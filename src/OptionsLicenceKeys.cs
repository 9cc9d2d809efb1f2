/*
 * Keeps a farm-persisted list of option license key strings under a fixed name, as a child of the
 * parent passed in, in the SharePoint configuration store.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service
{
	[Guid("C67F014B-11B0-4112-9C32-C8AD220C5163")]
	class OptionsLicenceKeys : SPPersistedObject
    {
        public const string Name = "lsaOptionsLicensesKeys";

		[Persisted]
		public List<string> OptionsLicencesKeys;

        /// <summary>
        /// Needed for deserialization from storage. The list stays null until the persisted value
        /// is loaded.
        /// </summary>
        public OptionsLicenceKeys() { }
        public OptionsLicenceKeys(SPPersistedObject parent)
            : base(OptionsLicenceKeys.Name, parent)
        {
			// A freshly created object starts with an empty list.
			this.OptionsLicencesKeys = new List<string>(1);
        }
    }
}
