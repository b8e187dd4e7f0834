/*
 * Holds the trial dates together with a product version, plus a mirror type that stores the
 * version as a string so it can be serialized. The constructor flattens a TrialInfo, and Convert
 * rebuilds one, returning null for a null input.
 */
using System;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.ComponentModelHost;

namespace TaskCanvas
{
    public class TrialInfo
    {
        public Version version;
        public DateTime firstRun;
        public DateTime lastOrderReminder;
    }

    public class TrialInfoSerializable
    {
        public string version;
        public DateTime firstRun;
        public DateTime lastOrderReminder;

        public TrialInfoSerializable()
        {
        }

        public TrialInfoSerializable(TrialInfo info)
        {
            // Version.ToString gives dotted text, for example 1.2.3, which Convert parses back
            // with new Version; a null info.version throws here.
            version = info.version.ToString();
            firstRun = info.firstRun;
            lastOrderReminder = info.lastOrderReminder;
        }

        public static TrialInfo Convert(TrialInfoSerializable s)
        {
            if (s == null)
                return null;

            return new TrialInfo
            {
                version = new Version(s.version),
                firstRun = s.firstRun,
                lastOrderReminder = s.lastOrderReminder,
            };
        }
    }
}
