/*
 * Holds a farm-persisted list of license key strings under a fixed object name, for storage in the
 * SharePoint configuration store as a child of a given parent object.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service
{
	[Guid("C2CABF94-BEBF-4FCF-81F7-FA6F0AF22AE3")]
	class AdditonalUsersLicenceKeys : SPPersistedObject
    {
        public const string Name = "lsaUserLicensesKeys";

		[Persisted]
		public List<string> UserLicensesKeys;

		/// <summary>
		/// SharePoint needs the parameterless constructor to rebuild the object from storage. It
		/// leaves the list unset until the persisted value loads.
		/// </summary>
		public AdditonalUsersLicenceKeys() { }
		public AdditonalUsersLicenceKeys(SPPersistedObject parent)
            : base(AdditonalUsersLicenceKeys.Name, parent)
        {
			// A new object starts with an empty key list. The capacity of one only preallocates
			// space.
			this.UserLicensesKeys = new List<string>(1);
        }
    }
}
