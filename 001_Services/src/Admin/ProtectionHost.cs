/*
 * Shared frame of the protection hosts that the service runs in-process: a timer calls the host's
 * Tick only while the licence delegate says the copy is licensed and the safe-mode flag is not set,
 * alerts open DraleRel.exe with a flag in the signed-in user's session, and each host's Handle
 * answers the app's requests that the admin contract forwards to it, only while licensed. The hosts
 * keep their files under DataRoot (ProgramData\DraleRel).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Admin
{
    public abstract class ProtectionHost : IDisposable
    {
        public static string DataRoot { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.APP_DATA_FOLDER);

        protected readonly Func<bool> Licensed;
        protected readonly Func<string> AppExe;
        protected readonly ILog Log;
        private readonly object _gate = new object();
        private Timer _timer;
        private volatile bool _disposed;

        protected ProtectionHost(Func<bool> licensed, Func<string> appExe, ILog log)
        {
            Licensed = licensed;
            AppExe = appExe;
            Log = log;
        }

        /// <summary>How often the watch looks again.</summary>
        protected virtual TimeSpan Period => TimeSpan.FromSeconds(5);

        protected abstract string Name { get; }

        /// <summary>One look of the watch; only called while licensed and not in safe mode.</summary>
        protected abstract void Tick();

        /// <summary>Called when the licence is gone or safe mode is on: the watch lets go of what it holds.</summary>
        protected virtual void Idle() { }

        /// <summary>Answers an app request (op, argument) forwarded by the admin contract.</summary>
        protected virtual string Answer(string op, string arg) { throw new InvalidOperationException("Unknown request " + op); }

        public Func<string, string, string> Handle => (op, arg) =>
        {
            if (!Licensed()) throw new InvalidOperationException("Not licensed");
            return Answer(op, arg);
        };

        public void Start()
        {
            lock (_gate)
            {
                if (_timer != null || _disposed) return;
                _timer = new Timer(_ => Check(), null, TimeSpan.Zero, Period);
            }
        }

        /// <summary>Runs one look now when licensed and not in safe mode; otherwise the host idles.</summary>
        public void Check()
        {
            if (_disposed) return;
            lock (_gate)
            {
                try
                {
                    bool on;
                    try { on = !Startup.SafeModeFlag.IsOn() && Licensed(); }
                    catch (Exception) { on = false; }
                    if (on) Tick(); else Idle();
                }
                catch (Exception e) { try { Log?.Error("[" + Name + "] check failed", e); } catch (Exception) { } }
            }
        }

        /// <summary>Asks for a look after the delay instead of waiting for the timer.</summary>
        public void RequestCheck(string reason, TimeSpan delay = default(TimeSpan))
        {
            try { Log?.Info("[" + Name + "] recheck: " + reason); } catch (Exception) { }
            lock (_gate) { _timer?.Change(delay, Period); }
        }

        /// <summary>Opens DraleRel.exe with the given arguments in the signed-in user's session, once
        /// a StartupHold is over.</summary>
        protected void Alert(string args)
        {
            var held = StartupHold.Left;
            if (held > TimeSpan.Zero)
            {
                System.Threading.Tasks.Task.Delay(held).ContinueWith(_ => Alert(args));
                return;
            }
            try
            {
                string exe = AppExe();
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    Utils.ProcessExtensions.StartProcessAsCurrentUser(exe, "\"" + exe + "\" " + args, null, true);
                else
                    using (Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })) { }
            }
            catch (Exception e) { try { Log?.Error("[" + Name + "] alert " + args + " not shown", e); } catch (Exception) { } }
        }

        public static T ReadJson<T>(string file) where T : class
        {
            try { return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : null; }
            catch (Exception) { return null; }
        }

        public static void WriteJson(string file, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }

        public virtual void Dispose()
        {
            _disposed = true;
            lock (_gate)
            {
                _timer?.Dispose();
                _timer = null;
                try { Idle(); } catch (Exception) { }
            }
        }
    }
}
