/*
 * Tests the service's start, stop, pause and continue handling, its start mail and log, and its
 * install and uninstall with installutil. TestService opens the protected lifecycle handlers and,
 * through reflection, the private timer and tick handler; Log points Mono's event log at a fresh
 * folder and reads back the service's entries. Tests in the assembly run one at a time because
 * test classes catch mail on the same port 2525 and the event log folder is a process-wide
 * environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using netDumbster.smtp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMSWindowService.Tests
{
    public class TestService : SMSNewComp
    {
        public void RunOnStart() { OnStart(new string[0]); }
        public void RunOnStop() { OnStop(); }
        public void RunOnPause() { OnPause(); }
        public void RunOnContinue() { OnContinue(); }

        /// <summary>
        /// Read by reflection from the private field named timer, so renaming that field breaks
        /// these tests at run time.
        /// </summary>
        public Timer Timer { get { return (Timer)typeof(SMSNewComp).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); } }

        // One tick of the half-hour check, past the minute gates.
        public void Tick()
        {
            // 1800000 ms is 30 minutes; the handler is then invoked with the timer as sender and
            // null event args.
            Timer.Interval = 1800000;
            typeof(SMSNewComp).GetMethod("ServiceTimer_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { Timer, null });
        }
    }

    static class Log
    {
        const string Source = "SCCM Computer Collection Program";

        public static void UseNewFolder()
        {
            // Mono's local event log keeps its entries under the folder in this variable, so a new
            // GUID folder starts with no entries.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        }

        public static string[] Entries()
        {
            // Until something is logged the source does not exist, and the result is then empty
            // rather than an error.
            if (!EventLog.SourceExists(Source))
                return new string[0];
            return new EventLog(EventLog.LogNameFromSourceName(Source, ".")).Entries.Cast<EventLogEntry>()
                .Where(e => e.Source == Source).Select(e => e.Message).ToArray();
        }
    }

    public class StartTests : IDisposable
    {
        readonly SimpleSmtpServer mail = SimpleSmtpServer.Start(2525);

        public StartTests() { Log.UseNewFolder(); }

        public void Dispose() { mail.Dispose(); }

        [Fact]
        public void StartMailsToAndConfiguredCcLogsAndRunsTheTimer()
        {
            TestService service = new TestService();
            service.RunOnStart();
            service.RunOnStop();

            SmtpMessage started = mail.ReceivedEmail.Single();
            Assert.Equal("Service was Started", started.Subject);
            Assert.Equal("admin@localhost", started.ToAddresses.Single().Address);
            Assert.Equal("helpdesk@localhost", started.CcAddresses.Single().Address);
            Assert.Equal(new[] { "Started", "SCCM Report Sent", "SCCM Collection monitor running" }, Log.Entries());
        }

        [Fact]
        public void PauseStopsTheTimerAndContinueStartsItAgain()
        {
            TestService service = new TestService();
            service.RunOnStart();
            Assert.True(service.Timer.Enabled);
            service.RunOnPause();
            Assert.False(service.Timer.Enabled);
            service.RunOnContinue();
            Assert.True(service.Timer.Enabled);
            service.RunOnStop();
            Assert.False(service.Timer.Enabled);
        }

        [Fact]
        public void InstallutilInstallsAndUninstallsTheServiceExe()
        {
            foreach (string args in new[] { "", "/u " })
            {
                // The empty pass installs the exe and the /u pass uninstalls it; each is checked
                // by its installer's after-event name in the output.
                Process installutil = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + args + "SMSWindowService.exe")
                    { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                Assert.Contains(args == "" ? "OnAfterInstall" : "OnAfterUninstall", installutil.StandardOutput.ReadToEnd());
            }
        }
    }
}
