using System;
using System.IO;
using System.Reflection;

namespace Drarator.Library
{
    public static class Assemblies
    {
        /// <summary>
        /// The folder the plug-in's assembly was loaded from. CodeBase is read rather than
        /// Location, so under ASP.NET shadow copying this is the site's bin folder, not the copy.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                var path = Uri.UnescapeDataString(new UriBuilder(Assembly.GetExecutingAssembly().CodeBase).Path);
                return Path.GetDirectoryName(path);
            }
        }
    }
}
