using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Win_Elite_App
{
    /// <summary>
    /// Analytics events (Universal Analytics). This is a plain stand-in for the analytics service:
    /// the tracking ids in the code are placeholders and no event is sent anywhere.
    /// </summary>
    public class GoogleTracker
    {
        private readonly string trackingId;

        public GoogleTracker(string trackingId)
        {
            this.trackingId = trackingId;
        }

        public Task trackEventAsync(string category, string action, string label = null, string value = null)
        {
            return Task.FromResult(0);
        }

        /// <summary>
        /// The label of this machine's Windows version, one of WhatEvent.OS_*.
        /// </summary>
        public string OSVerInfo()
        {
            Version v = Environment.OSVersion.Version;
            if (v.Major == 6 && v.Minor == 1)
                return WhatEvent.OS_Win7;
            if (v.Major == 6 && v.Minor == 2)
            {
                // Without a manifest Windows reports 6.2 from 8 on; the registry has the real version.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    object major = key?.GetValue("CurrentMajorVersionNumber");
                    string version = key?.GetValue("CurrentVersion") as string;
                    int build;
                    int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out build);
                    if (major == null)
                        return version == "6.3" ? WhatEvent.OS_Win81 : WhatEvent.OS_Win8;
                    return build >= 22000 ? WhatEvent.OS_Win11 : WhatEvent.OS_Win10;
                }
            }
            if (v.Major == 6 && v.Minor == 3)
                return WhatEvent.OS_Win81;
            return v.Build >= 22000 ? WhatEvent.OS_Win11 : WhatEvent.OS_Win10;
        }
    }

    /// <summary>
    /// Analytics events (GA4). This is a plain stand-in for the analytics service: nothing is
    /// sent. The callers reuse one parameter dictionary for each event, so it is emptied after
    /// every event, as a sent event leaves it.
    /// </summary>
    public class GoogleTracker_GA4
    {
        public Task trackEventAsync(string eventName, ref Dictionary<string, string> parameters, Dictionary<string, string> userProperties = null)
        {
            parameters?.Clear();
            return Task.FromResult(0);
        }
    }
}
