/*
 * Caches the file version of the assembly that first reads Version. Later reads return that cached
 * string whichever assembly calls, and concurrent first reads may each compute it.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace Zenvera.Service.Helpers
{
    /// <summary>
    /// Public accessor to the file version info, for use in the UI
    /// </summary>
    public class lfsAssembly
    {
        static string fileVersion;

        public static string Version
        {
            get
            {
                if (fileVersion != null)
                {
                    return fileVersion;
                }
                else
                {
                    // GetCallingAssembly names the assembly whose code called this getter.
                    Assembly asy = Assembly.GetCallingAssembly();
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asy.Location);

                    fileVersion = fvi.FileVersion;

                    return fileVersion;
                }
            }
        }
    }

}
