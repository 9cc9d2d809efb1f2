/*
 * Stores a PID, a PID GUID and a user count as one persisted configuration object, named
 * "lsaPIDData" unless the caller supplies another name.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service
{
	[Guid("302E18D3-5635-4460-A152-B37806D9D973")]
	class PIDData : SPPersistedObject
	{
		[Persisted]
		public string PID;
		[Persisted]
		public string PIDGuid;
		[Persisted]
		public int Users;

		/// <summary>
		/// Used when loading from storage. The strings stay null until persisted values fill them.
		/// </summary>
		public PIDData() {}
		public PIDData(SPPersistedObject parent, string name = "lsaPIDData") : base(name, parent)
		{
			this.PID = string.Empty;
			this.PIDGuid = string.Empty;
			this.Users = 0;
		}    
	}
}
