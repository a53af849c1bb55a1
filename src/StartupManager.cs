// Skeleton: filled by issue "Startup manager".
using System;
using System.Collections.Generic;
namespace PcMaintenance
{
    internal sealed class StartupEntry
    {
        internal string Name, Command, Scope, Publisher;
        internal bool Enabled;
    }

    internal static class StartupManager
    {
        internal static List<StartupEntry> Load() { throw new NotImplementedException("Startup manager"); }
        internal static string SetEnabled(StartupEntry entry, bool enabled) { throw new NotImplementedException("Startup manager"); }
    }

    internal static class StartupPolicy
    {
        internal static string ExecutablePath(string command) { throw new NotImplementedException("Startup manager"); }
        internal static bool IsProtected(StartupEntry entry) { throw new NotImplementedException("Startup manager"); }
    }

    internal static class StartupRules
    {
        internal static string Advice(StartupEntry entry) { throw new NotImplementedException("Startup manager"); }
    }
}
