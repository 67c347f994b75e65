/*
 * "Start without the UAC prompt": a scheduled task that runs the app with highest privileges on
 * demand. Decide picks, for an unelevated start, whether to go on, hand over to that task, or ask
 * Windows for elevation. AdminSplit is the machine-wide mode in which the app stays unelevated and
 * the service does the admin work; then none of this applies.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public class ElevatedStart
    {
        public enum Action
        {
            Continue,
            LaunchAdminTask,
            Warn
        }

        /// <summary>The on-demand task that starts the app elevated (SchedulerUtils.StartSkipUACTask runs it).</summary>
        public const string TaskName = SchedulerUtils.SkipUacTaskName;
        private const string AdminSplitValue = "AdminSplit";

        /// <summary>Set by the installer under HKLM\Software\DraleRel (AdminSplit = 1).</summary>
        public static bool AdminSplit
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(Definitions.Constants.REGISTRY_MAIN_KEY, false))
                        return Convert.ToInt32(key?.GetValue(AdminSplitValue) ?? 0) == 1;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>The elevated-start task exists and is enabled.</summary>
        public static bool IsOn
        {
            get
            {
                using (var ts = new TaskService())
                {
                    var task = ts.GetTask(TaskName);
                    return task != null && task.Enabled;
                }
            }
        }

        /// <summary>Registers (on) or removes (off) the elevated-start task for the program at exePath. Needs admin rights.</summary>
        public static void Set(bool on, string exePath)
        {
            using (var ts = new TaskService())
            {
                if (!on)
                {
                    if (ts.GetTask(TaskName) != null) ts.RootFolder.DeleteTask(TaskName, false);
                    return;
                }
                var td = ts.NewTask();
                td.RegistrationInfo.Description = "Starts DraleRel without the UAC prompt.";
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.Settings.AllowDemandStart = true;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;
                td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                td.Settings.MultipleInstances = TaskInstancesPolicy.IgnoreNew;
                td.Actions.Add(new ExecAction(exePath, null, Path.GetDirectoryName(exePath)));
                ts.RootFolder.RegisterTaskDefinition(TaskName, td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken);
            }
        }

        /// <summary>
        /// An elevated process, or one the task scheduler started (the task itself, or a
        /// scheduled run), goes on as it is. Otherwise the task is used when it is on, and
        /// Windows is asked when it is not.
        /// </summary>
        public static Action Decide(bool elevated, bool isOn, bool startedByTaskScheduler, string[] args)
        {
            if (elevated || startedByTaskScheduler) return Action.Continue;
            return isOn ? Action.LaunchAdminTask : Action.Warn;
        }

        /// <summary>Whether the parent of this process is the task scheduler's host (svchost or taskeng).</summary>
        public static bool StartedByTaskScheduler()
        {
            using (var self = Process.GetCurrentProcess())
            {
                var parent = ParentProcessId(self.Handle);
                if (parent <= 0) return false;
                try
                {
                    using (var p = Process.GetProcessById(parent))
                        return new[] { "svchost", "taskeng", "taskhostw" }.Contains(p.ProcessName, StringComparer.OrdinalIgnoreCase);
                }
                catch (ArgumentException) { return false; }   // the parent has already exited
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
            ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        internal static int ParentProcessId(IntPtr processHandle)
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            int length;
            if (NtQueryInformationProcess(processHandle, 0, ref pbi, Marshal.SizeOf(pbi), out length) != 0) return -1;
            return pbi.InheritedFromUniqueProcessId.ToInt32();
        }
    }
}
