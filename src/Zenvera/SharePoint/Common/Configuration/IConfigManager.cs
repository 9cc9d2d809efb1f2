using System;

namespace Zenvera.SharePoint.Common.Configuration
{
    /// <summary>
    /// Reads and writes configuration values kept in the farm's property bag.
    /// </summary>
    public interface IConfigManager
    {
        /// <summary>
        /// The value saved under the key, or null when there is none.
        /// </summary>
        string GetFromPropertyBag(string key);

        /// <summary>
        /// Saves the value under the key; a null value removes the key.
        /// </summary>
        void SetInPropertyBag(string key, string value);
    }
}
