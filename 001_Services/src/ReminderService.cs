/*
 * Keeps the Windows scheduled tasks that start the updater (DraleRelUpdater.exe) with a popup
 * switch or its automatic update: the daily update, the weekly tune-up analysis and free scan
 * reminders, and the register / renew reminders that follow the licence state. The user's "don't
 * remind me" choices are kept under the product's registry key.
 */
using System;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using Services.Definitions;
using Services.Interfaces;
using Services.Settings;

namespace Services
{
    public class ReminderService : IReminderService
    {
        public const string AutoUpdateTaskName = "DraleRel Update";
        public const string TuneupAnalyzeTaskName = "DraleRel Tuneup Analysis";
        public const string WeeklyScanTaskName = "DraleRel Weekly Scan Reminder";
        public const string RegisterTaskName = "DraleRel Register Reminder";
        public const string ExpiredTaskName = "DraleRel Renew Reminder";

        internal const string FirstRunDoneValue = "RemindersFirstRunDone";
        internal const string PopupRemindersOffValue = "PopupRemindersDisabled";
        internal const string RegisterReminderOffValue = "UnregisteredProductReminderDisabled";

        const int WeekDays = 7;
        const int NagDays = 3;

        static bool? _firstRun;
        private readonly ILog _logger;

        public ReminderService(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>True for the whole of the first start that asks: the first question marks it.</summary>
        public bool IsFirstRun()
        {
            if (_firstRun == null)
            {
                _firstRun = !Flag(FirstRunDoneValue);
                if (_firstRun.Value) SetFlag(FirstRunDoneValue);
            }
            return _firstRun.Value;
        }

        /// <summary>Daily; a fresh install waits a day before its first check, a missed run starts when possible.</summary>
        public void EnableAutoUpdate(bool isFirstRun)
        {
            Schedule(AutoUpdateTaskName, "--autoupdate", 1, DateTime.Now.AddHours(isFirstRun ? 24 : 1));
        }

        public void DisableAutoUpdate()
        {
            Delete(AutoUpdateTaskName);
        }

        public void EnableTunupAnalyzeReminder(int delayDays = 0)
        {
            Schedule(TuneupAnalyzeTaskName, "--analyzetuneup", WeekDays, DateTime.Now.AddDays(WeekDays + delayDays));
        }

        public void DisableTunupAnalyzeReminder()
        {
            Delete(TuneupAnalyzeTaskName);
        }

        public void SetFreeWeeklyScanReminder(bool enabled)
        {
            if (enabled) Schedule(WeeklyScanTaskName, "--showfreeweeklyscanreminder", WeekDays, DateTime.Now.AddDays(WeekDays));
            else Delete(WeeklyScanTaskName);
        }

        /// <summary>After the licence changed: the register and renew reminders that fit the stored state.</summary>
        public void UpdateRemindersByProductRegistrationStatus()
        {
            RegistrationResponseTypes status;
            try
            {
                status = new SubscriptionUtils().getRegistrationStatus("", false);
            }
            catch (Exception e)
            {
                _logger?.Warning("[Reminders] licence state could not be read", e);
                return;
            }
            var nags = NagsFor(status, Flag(PopupRemindersOffValue), Flag(RegisterReminderOffValue));
            if (nags.Register) Schedule(RegisterTaskName, "--showregisterreminder", NagDays, DateTime.Now.AddDays(NagDays));
            else Delete(RegisterTaskName);
            if (nags.Renew) Schedule(ExpiredTaskName, "--showexpiredreminder", NagDays, DateTime.Now.AddDays(1));
            else Delete(ExpiredTaskName);
            if (status == RegistrationResponseTypes.RegisteredPaid) Delete(WeeklyScanTaskName);
        }

        public void DisablePopupReminders()
        {
            SetFlag(PopupRemindersOffValue);
            Delete(RegisterTaskName);
            Delete(ExpiredTaskName);
        }

        public void DisableUnregisteredProductReminder()
        {
            SetFlag(RegisterReminderOffValue);
            Delete(RegisterTaskName);
        }

        internal struct Nags
        {
            public bool Register;
            public bool Renew;
        }

        /// <summary>
        /// A paid copy, or one whose licence the server could not confirm, is not reminded. An
        /// expired one is asked to renew; any other free copy to register. The user's choices turn
        /// them off.
        /// </summary>
        internal static Nags NagsFor(RegistrationResponseTypes status, bool popupRemindersOff, bool registerReminderOff)
        {
            if (popupRemindersOff || status == RegistrationResponseTypes.RegisteredPaid || status == RegistrationResponseTypes.RegisteredServerError)
                return new Nags();
            if (status == RegistrationResponseTypes.Expired)
                return new Nags { Renew = true };
            return new Nags { Register = !registerReminderOff };
        }

        void Schedule(string name, string arguments, int everyDays, DateTime start)
        {
            try
            {
                var program = SchedulerUtils.EvlaNexPath;
                using (var ts = new TaskService())
                {
                    var td = ts.NewTask();
                    td.RegistrationInfo.Description = name;
                    td.Triggers.Add(new DailyTrigger((short)everyDays) { StartBoundary = start });
                    td.Actions.Add(new ExecAction(program, arguments, Path.GetDirectoryName(program)));
                    td.Settings.StartWhenAvailable = true;
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    ts.RootFolder.RegisterTaskDefinition(name, td);
                }
            }
            catch (Exception e)
            {
                _logger?.Warning("[Reminders] could not schedule " + name, e);
            }
        }

        void Delete(string name)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    if (ts.GetTask(name) != null) ts.RootFolder.DeleteTask(name, false);
                }
            }
            catch (Exception e)
            {
                _logger?.Warning("[Reminders] could not remove " + name, e);
            }
        }

        static bool Flag(string name)
        {
            try
            {
                return ProductKey.ToBool(ProductKey.Read(name), false);
            }
            catch (Exception)
            {
                return false;
            }
        }

        static void SetFlag(string name)
        {
            try
            {
                ProductKey.Write(name, ProductKey.FromBool(true));
            }
            catch (Exception) { }
        }
    }
}
