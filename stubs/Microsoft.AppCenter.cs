// A small stand-in for Microsoft.AppCenter (a crash reporting and analytics service client),
// written from the program's calls: only the members the program uses. Nothing is sent anywhere:
// the outside service is not used.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>Reports nothing (the crash service is an outside service).</summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    // Imported by the program, nothing used from it; a namespace exists for "using" only through
    // a type in it.
    internal static class NamespaceMarker
    {
    }
}
