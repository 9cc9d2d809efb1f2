/*
 * Stores string settings farm-wide in the local farm's property bag. A null value removes the key,
 * and a missing key reads back as null.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace Zenvera.SharePoint.Common.Configuration
{
    /// <summary>
    /// Keeps configuration values in the property bag of the local farm.
    /// </summary>
    public class FarmConfigManager : IConfigManager
    {
        public string GetFromPropertyBag(string key)
        {
            SPFarm farm = SPFarm.Local;
            return farm.Properties.ContainsKey(key) ? (string)farm.Properties[key] : null;
        }

        public void SetInPropertyBag(string key, string value)
        {
            SPFarm farm = SPFarm.Local;
            if (value == null)
            {
                farm.Properties.Remove(key);
            }
            else
            {
                farm.Properties[key] = value;
            }
            // Update saves the farm object to the configuration database; without it the change
            // stays in this in-memory copy only.
            farm.Update();
        }
    }
}
