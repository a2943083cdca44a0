// Stand-in for the message-bus libraries (NationalInstruments.Skyline.SkylineUtilities): only the members the service calls.
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class ConfigurationManagerService
    {
        public static Dictionary<string, string> GetSection(List<SectionKeyValues> sections, string name)
        {
            return sections.Find(section => section.Name == name)?.KeyValues;
        }

        public static string GetValue(Dictionary<string, string> keyValues, string key, string defaultValue)
        {
            return keyValues.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static int GetValue(Dictionary<string, string> keyValues, string key, int defaultValue)
        {
            return keyValues.TryGetValue(key, out string value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;
        }
    }

    public static class SystemControl
    {
        private const int SIGINT = 2;
        private static readonly List<Action> ShutdownActions = new List<Action>();
        private static int _shutDown;

        public static void Initialize()
        {
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Shutdown();
        }

        public static void RegisterShutdownAction(Action action)
        {
            ShutdownActions.Add(action);
        }

        public static void Shutdown()
        {
            if (Interlocked.Exchange(ref _shutDown, 1) == 0)
            {
                ShutdownActions.ForEach(action => action());
            }
        }

        public static void FreeConsoleAndSendCtrlC(int processId)
        {
            kill(processId, SIGINT);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);
    }

    public static class SkylinePathConstants
    {
        private static string Root => Environment.GetEnvironmentVariable("SKYLINE_ROOT") ?? AppContext.BaseDirectory;

        public static string LogDirectory => Directory.CreateDirectory(Path.Combine(Root, "Logs")).FullName;

        public static string ConfigDirectory => Directory.CreateDirectory(Path.Combine(Root, "Config")).FullName;
    }

    /// <summary>
    /// Plain stand-in for the host's process monitor: it keeps the handles it is given.
    /// </summary>
    public sealed class ProcessMonitor
    {
        private readonly List<IntPtr> _handles = new List<IntPtr>();

        public static ProcessMonitor Instance { get; } = new ProcessMonitor();

        public void AddProcess(IntPtr handle)
        {
            _handles.Add(handle);
        }
    }
}
