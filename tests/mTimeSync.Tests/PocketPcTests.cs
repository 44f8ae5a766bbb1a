/*
 * Drives the Pocket PC frmMain through its menus, buttons, tabs and dialogs, then checks the
 * device's registry values and call log. Work on controls runs through app.Do, which returns the
 * lambda's result. A press that raises a message box is posted with app.Post instead, and
 * app.Answer then presses a button on the box and returns the box's text. Local Daytime servers
 * answer the program's time requests, and their ports are the registry's server ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    // The Pocket PC program, started as its Main starts it, on a new device each time
    public class PocketPcTests : ProgramTests
    {
        protected override Type Program
        {
            get { return typeof(mTimeSync.frmMain); }
        }

        // The user taps a tab: 1 Servers, 2 Sync, 3 Options
        static void Tab(App app, int index)
        {
            // This runs on the form's thread through app.Do, because controls must be changed on
            // the thread that created them.
            app.Do(() => app.Get<TabControl>("myTabControl").SelectedIndex = index);
        }

        [Fact]
        public void FirstStartWritesDefaultsAndShowsTrial()
        {
            using (App app = Start())
            {
                // With no registry values, the first start writes a default list of four servers;
                // the fourth uses port 13, the standard daytime port.
                Assert.Equal(4, device.Number("TimeServers"));
                Assert.Equal("time.nist.gov", device.Text("TimeServer1"));
                Assert.Equal(".......yy-MM-dd HH:mm:ss", device.Text("TimeServerString4"));
                Assert.Equal(13, device.Number("TimeServerPort4"));
                // The trial key's Default value in HKCR is filled in on the first start, and the
                // trial label then shows all 15 days.
                Assert.NotEqual("", device.Text("Default", Device.TrialKey, "HKCR"));
                Assert.Equal(4, app.Do(() => app.Get<ListBox>("myListBox").Items.Count));
                Assert.Equal("Trial time remaining: 15 days", Text(app, "lblDays"));
                Assert.True(app.Do(() => app.Get<Button>("btnSyncNow").Enabled));
            }
        }

        [Fact]
        public void SwitchLWritesTheLogFile()
        {
            Quiet();
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logfile.txt");
            // The l switch makes the program write logfile.txt beside itself.
            using (App app = Start("l"))
            {
                app.Click("mnuToolsExit");
                // The test waits for the program to end, so that the log's closing line, written
                // as the registry key closes, is in the file before it is read.
                Device.WaitFor(() => !app.Running);
                Assert.Contains("Registry key closed", File.ReadAllText(log));
            }
            // The log is deleted afterwards so that a later run never reads an old file.
            File.Delete(log);
        }

        [Fact]
        public void SwitchZSyncsThenMeetsTheDemoExpiry()
        {
            Quiet();
            // z and +1 are passed as the command line. The program syncs, shows a notice about the
            // background sync, then reports that the demo has expired, and each box is answered
            // with OK.
            using (App app = Start("z", "+1"))
            {
                app.WaitIdle();
                Assert.StartsWith("Wait for the background Sync", app.Answer("OK"));
                Assert.Equal("Error: Demo has expired!", app.Answer("OK"));
                // An expired demo stops before any time zone change reaches the device.
                Assert.DoesNotContain("SetTimeZoneInformation", device.Log);
            }
        }

        [Fact]
        public void AboutAndHelpIndexOpen()
        {
            Quiet();
            using (App app = Start())
            {
                app.Click("mnuHelpAbout");
                Form about = App.Open(typeof(mTimeSync.frmAbout));
                // The version text comes from the assembly version, here 2.0.0.0.
                Assert.Equal("Version 2.0.0.0", app.Do(() => App.Get<Label>(about, "lblVersion").Text));
                app.Do(() => App.Get<Button>(about, "btnOK").PerformClick());
                // Pressing OK closes and disposes the About form.
                Assert.True(about.IsDisposed);

                app.Click("mnuHelpHelp");
                // Help starts peghelp.exe with timesync.htm and the main_contents anchor; the test
                // polls because the process is started from the menu click.
                Device.WaitFor(() => device.Log.Contains("CreateProcess \\windows\\peghelp.exe \\windows\\timesync.htm#main_contents"));
                // The help file beside the tests must hold that anchor name, or the link has no
                // target inside the page.
                Assert.Contains("name=\"main_contents\"", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "timesync.htm")));
            }
        }

        [Fact]
        public void ToolsSyncSetsLocalClockAndSchedulesNext()
        {
            Quiet();
            // With SetLocalTime set to 1, the sync sets the local clock, and the log records
            // SetLocalTime with the time the server sent.
            device.Set("SetLocalTime", 1);
            using (App app = Start())
            {
                app.Click("mnuToolsSync");
                app.WaitIdle();
                Assert.Contains("SetLocalTime 2027-01-02 03:04:05", device.Log);
                Assert.Equal("Synchronized", Text(app, "lblStatus"));
                Assert.StartsWith("Last Sync: " + DateTime.Now.ToShortDateString(), Text(app, "lblLastSync"));
                // With the default interval, the next sync is 60 minutes from now, and the same
                // time, to the minute, is handed to CeRunAppAtTime to start mTimeSync.exe then.
                DateTime next = DateTime.Now.AddMinutes(60);
                Assert.Equal("Next Sync: " + next.ToShortDateString() + " " + next.ToShortTimeString(), Text(app, "lblNextSync"));
                Assert.Contains("CeRunAppAtTime " + Beside("mTimeSync.exe") + " " + next.ToString("yyyy-MM-dd HH:mm"), device.Log);
                // The success sound is sync_ok.wav beside the program. After the sync, LastSync
                // holds today's date, the progress bar is hidden and Sync Now is enabled again.
                Assert.Contains("PlaySound " + Beside("sync_ok.wav") + " ", device.Log);
                Assert.StartsWith(DateTime.Now.ToShortDateString(), device.Text("LastSync"));
                Assert.False(app.Do(() => app.Get<ProgressBar>("myProgressBar").Visible));
                Assert.True(app.Do(() => app.Get<Button>("btnSyncNow").Enabled));
            }
        }

        [Fact]
        public void FailedSyncRetriesEachServerAndPlaysFail()
        {
            using (Daytime bad = new Daytime("no time here"))
            {
                // There is a single server, and it replies with text that holds no time.
                device.Servers(bad.Port);
                // NoAutoSync stops the program from syncing on its own, so only the click
                // connects.
                device.Set("NoAutoSync", 1);
                device.Set("Retries", 2);
                using (App app = Start())
                {
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    // Retries of 2 means one first try plus two retries, so 3 connections to the
                    // one server.
                    Assert.Equal(3, bad.Connections);
                    Assert.Equal("Not Synchronized", Text(app, "lblStatus"));
                    Assert.Contains("PlaySound " + Beside("sync_fail.wav") + " ", device.Log);
                    // When every try fails, the fail sound plays and the clock is never set.
                    Assert.DoesNotContain("SetSystemTime", device.Log);
                }
            }
        }

        [Fact]
        public void UnreadableFirstServerFallsToTheSecond()
        {
            using (Daytime bad = new Daytime("no time here"))
            using (Daytime good = Quiet())
            {
                device.Servers(bad.Port, good.Port);
                // With DoNotMoveDown set, the failing first server keeps its place even though the
                // second one syncs.
                device.Set("DoNotMoveDown", 1);
                using (App app = Start())
                {
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    // The clock was set, so the second server's answer was used.
                    Assert.Contains(ServerSet, device.Log);
                    Assert.Equal(new[] { bad.Port.ToString(), good.Port.ToString() }, device.Ports());
                }
            }
        }

        [Fact]
        public void FailedServerMovesDownAndTheNextOneSyncs()
        {
            // The first server, on the port from Daytime.Closed, fails to answer.
            int closed = Daytime.Closed();
            using (Daytime good = Quiet())
            using (Daytime other = new Daytime(Daytime.Nist(ServerTime.AddHours(1))))
            {
                device.Servers(closed, good.Port, other.Port);
                using (App app = Start())
                {
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    Assert.Contains(ServerSet, device.Log);
                    // Without DoNotMoveDown, the failed server goes to the bottom and the others
                    // move up in their order, giving good, other, closed.
                    Assert.Equal(new[] { good.Port.ToString(), other.Port.ToString(), closed.ToString() }, device.Ports());
                    // The list shows each server as host (port).
                    Assert.Equal("127.0.0.1 (" + closed + ")", app.Do(() => app.Get<ListBox>("myListBox").Items[2].ToString()));
                }
            }
        }

        [Fact]
        public void StopCancelsTheSync()
        {
            // This server waits 2000 ms before answering, which leaves time to press Stop.
            using (Daytime slow = new Daytime(Daytime.Nist(ServerTime), 2000))
            {
                device.Servers(slow.Port);
                device.Set("NoAutoSync", 1);
                using (App app = Start())
                {
                    app.Click("btnSyncNow");
                    // Stop is pressed only after the connection is made, so it lands in the middle
                    // of a sync.
                    Device.WaitFor(() => slow.Connections == 1);
                    app.Click("btnStopSync");
                    // The next-sync label reads Cancelling... until the sync has stopped; no clock
                    // is set and the status is Not Synchronized.
                    Device.WaitFor(() => Text(app, "lblNextSync") == "Cancelling...");
                    app.WaitIdle();
                    Assert.DoesNotContain("SetSystemTime", device.Log);
                    Assert.Equal("Not Synchronized", Text(app, "lblStatus"));
                }
            }
        }

        [Fact]
        public void AutomaticSyncRunsWhenDueUnlessOff()
        {
            using (Quiet())
            {
                // The last sync is set to 20 minutes ago, written as the program stores it: short
                // date, a space, then short time.
                device.Set("LastSync", DateTime.Now.AddMinutes(-20).ToShortDateString() + " " + DateTime.Now.AddMinutes(-20).ToShortTimeString());
                using (App app = Start())
                {
                    Tab(app, 2);
                    // Index 0 of cmbSyncEvery is 15 minutes, so a sync is already 5 minutes
                    // overdue.
                    app.Do(() => app.Get<ComboBox>("cmbSyncEvery").SelectedIndex = 0);
                    Assert.Equal(15, device.Number("SyncEvery"));
                    // The 2.5-second wait shows that the overdue sync does not start while
                    // automatic syncing is off.
                    Thread.Sleep(2500);
                    Assert.DoesNotContain(ServerSet, device.Log);
                    // Ticking chkStartSyncing stores NoAutoSync as 0, and the overdue sync then
                    // runs by itself.
                    app.Tap("chkStartSyncing");
                    Assert.Equal(0, device.Number("NoAutoSync"));
                    Device.WaitFor(() => device.Log.Contains(ServerSet));
                    app.WaitIdle();
                }
            }
        }

        [Fact]
        public void ServersTabEditsTheList()
        {
            using (Daytime good = Quiet())
            using (App app = Start())
            {
                Tab(app, 1);
                ListBox list = app.Get<ListBox>("myListBox");
                // Each time the main form is active again, it reloads the list with no entry selected
                Func<bool> active = app.Active(app.Form);
                app.Click("btnAdd");
                Form form = App.Open(typeof(mTimeSync.frmServer));
                // The fields are filled only once frmServer has taken over from the main form.
                Device.WaitFor(() => !active());
                app.Do(() =>
                {
                    App.Get<TextBox>(form, "txtServer").Text = "localhost";
                    App.Get<TextBox>(form, "txtServerString").Text = ".......yy-MM-dd HH:mm:ss";
                    App.Get<TextBox>(form, "txtServerPort").Text = "1313";
                });
                // The click is posted because OK raises the Save changes? box; answering Yes
                // stores the new server as number 2 with port 1313.
                app.Post(() => App.Get<Button>(form, "btnOK").PerformClick());
                Assert.Equal("Save changes?", app.Answer("Yes"));
                Assert.Equal(2, device.Number("TimeServers"));
                Assert.Equal(1313, device.Number("TimeServerPort2"));
                // Making the main form active again reloads the list from the registry, which now
                // holds two servers.
                app.Do(() => app.Form.Activate());
                Device.WaitFor(() => active() && app.Do(() => list.Items.Count) == 2);

                app.Do(() => list.SelectedIndex = 1);
                // Up moves entry 1 to the top, so localhost becomes TimeServer1 and the ports
                // change places; Down then moves it back to second.
                app.Click("btnUp");
                Device.WaitFor(() => device.Text("TimeServer1") == "localhost");
                Assert.Equal(new[] { "1313", good.Port.ToString() }, device.Ports());
                app.Do(() => list.SelectedIndex = 0);
                app.Click("btnDown");
                Device.WaitFor(() => device.Text("TimeServer2") == "localhost");

                app.Do(() => list.SelectedIndex = 0);
                // Test asks the selected server for the time and shows its raw reply in a box.
                app.Click("btnTest");
                Assert.Contains("27-01-02 03:04:05 00 0 0  50.0 UTC(NIST) *'", app.Answer("OK"));

                app.Do(() => list.SelectedIndex = 0);
                app.Click("btnEdit");
                form = App.Open(typeof(mTimeSync.frmServer));
                Device.WaitFor(() => !active());
                Assert.Equal(good.Port.ToString(), app.Do(() => App.Get<TextBox>(form, "txtServerPort").Text));
                // OK with nothing changed closes the form without asking.
                app.Do(() => App.Get<Button>(form, "btnOK").PerformClick());
                Assert.True(form.IsDisposed);
                app.Do(() => app.Form.Activate());
                // Delete stays greyed out until an entry is picked from the reloaded list.
                Device.WaitFor(() => active() && !app.Do(() => app.Get<Button>("btnDelete").Enabled));
                Assert.Equal(-1, app.Do(() => list.SelectedIndex));

                app.Do(() => list.SelectedIndex = 1);
                app.Click("btnDelete");
                // The Delete prompt names the entry as the list shows it, here 'localhost (1313)'.
                Assert.Equal("Delete '127.0.0.1 (1313)'?".Replace("127.0.0.1", "localhost"), app.Answer("Yes"));
                Assert.Equal(1, device.Number("TimeServers"));
                Assert.Equal(1, app.Do(() => list.Items.Count));

                // The tap flips chkMoveDown from its starting state and stores DoNotMoveDown as 1.
                app.Tap("chkMoveDown");
                Assert.Equal(1, device.Number("DoNotMoveDown"));
            }
        }

        [Fact]
        public void ServerFormWarnsAsksAndTests()
        {
            using (Daytime good = Quiet())
            using (App app = Start())
            {
                Tab(app, 1);
                app.Do(() => app.Get<ListBox>("myListBox").SelectedIndex = 0);
                app.Click("btnEdit");
                Form form = App.Open(typeof(mTimeSync.frmServer));
                TextBox server = app.Do(() => App.Get<TextBox>(form, "txtServer"));
                // A blank server name makes OK warn and leave the form open.
                app.Do(() => server.Text = "");
                app.Post(() => App.Get<Button>(form, "btnOK").PerformClick());
                Assert.Equal("Enter server name...", app.Answer("OK"));

                app.Do(() => server.Text = "127.0.0.1");
                // Test uses the name in the field, not the saved one.
                app.Post(() => App.Get<Button>(form, "btnTest").PerformClick());
                Assert.Contains("27-01-02 03:04:05 00 0 0  50.0 UTC(NIST) *'", app.Answer("OK"));

                app.Do(() => server.Text = "elsewhere");
                // After a change, OK asks whether to save: Cancel keeps the form open, and No
                // closes it without saving, so TimeServer1 keeps 127.0.0.1.
                app.Post(() => App.Get<Button>(form, "btnOK").PerformClick());
                app.Answer("Cancel");
                Assert.False(form.IsDisposed);
                app.Post(() => App.Get<Button>(form, "btnOK").PerformClick());
                app.Answer("No");
                Device.WaitFor(() => form.IsDisposed);
                Assert.Equal("127.0.0.1", device.Text("TimeServer1"));

                app.Do(() => app.Get<ListBox>("myListBox").SelectedIndex = 0);
                app.Click("btnEdit");
                form = App.Open(typeof(mTimeSync.frmServer));
                // A port that is no number, or a blank field, keeps the form open with a warning
                TextBox port = app.Do(() => App.Get<TextBox>(form, "txtServerPort"));
                app.Do(() => port.Text = "abc");
                app.Post(() => App.Get<Button>(form, "btnOK").PerformClick());
                Assert.Equal("Enter server port...", app.Answer("OK"));
                // Closing the form runs the same checks as OK: a bad port and then a blank name
                // each warn and keep the form open. Once both fields are valid, Close asks whether
                // to save, and Yes stores the new name.
                app.Post(() => form.Close());
                Assert.Equal("Enter server port...", app.Answer("OK"));
                app.Do(() => port.Text = good.Port.ToString());
                app.Do(() => App.Get<TextBox>(form, "txtServer").Text = "");
                app.Post(() => form.Close());
                Assert.Equal("Enter server name...", app.Answer("OK"));
                Assert.False(form.IsDisposed);
                app.Do(() => App.Get<TextBox>(form, "txtServer").Text = "elsewhere");
                app.Post(() => form.Close());
                Assert.Equal("Save changes?", app.Answer("Yes"));
                Device.WaitFor(() => form.IsDisposed);
                Assert.Equal("elsewhere", device.Text("TimeServer1"));
            }
        }

        [Fact]
        public void OptionsSaveAndTakeEffect()
        {
            // A startup shortcut is planted before the start. The program rewrites it to run
            // mTimeSync.exe with the argument m, and unticking chkMinimize rewrites it with no
            // argument and stores NoMinimize as 1.
            Directory.CreateDirectory("/Windows/StartUp");
            File.WriteAllText("/Windows/StartUp/mTimeSync.lnk", "18#\"\\mTimeSync.exe\"");
            using (Daytime good = Quiet())
            using (App app = Start())
            {
                Assert.Equal(Shortcut("mTimeSync.exe", " m"), File.ReadAllText("/Windows/StartUp/mTimeSync.lnk"));
                Tab(app, 3);
                app.Tap("chkMinimize");
                Assert.Equal(Shortcut("mTimeSync.exe", ""), File.ReadAllText("/Windows/StartUp/mTimeSync.lnk"));
                Assert.Equal(1, device.Number("NoMinimize"));

                Tab(app, 2);
                app.Tap("chkDialIfNotConnected");
                Assert.Equal(1, device.Number("NoDial"));
                // Index 3 of cmbRetries stores 3 retries.
                app.Do(() => app.Get<ComboBox>("cmbRetries").SelectedIndex = 3);
                Assert.Equal(3, device.Number("Retries"));
                Tab(app, 3);
                // Turning wake off stores DoNotWake as 1 and cancels the scheduled start, which is
                // the last line in the log.
                app.Tap("chkWakeDevice");
                Assert.Equal(1, device.Number("DoNotWake"));
                Assert.EndsWith("CeRunAppAtTime " + Beside("mTimeSync.exe") + " cancel\n", device.Log);
                app.Tap("chkDisableAudio");
                Assert.Equal(1, device.Number("DisableAudio"));
                Tab(app, 0);
                // With audio off no sound plays, and with wake off the sync schedules no new
                // start, so no CeRunAppAtTime line carries a date starting with 2.
                app.Click("btnSyncNow");
                app.WaitIdle();
                Assert.Contains(ServerSet, device.Log);
                Assert.DoesNotContain("PlaySound", device.Log);
                Assert.DoesNotContain("CeRunAppAtTime " + Beside("mTimeSync.exe") + " 2", device.Log);

                Tab(app, 3);
                // With AllowClose set, closing the main form ends the program instead of hiding
                // it.
                app.Tap("chkAllowClose");
                Assert.Equal(1, device.Number("AllowClose"));
                app.Post(() => app.Form.Close());
                Device.WaitFor(() => !app.Running);
            }
        }

        [Fact]
        public void CloseHidesTrayShowsAndExitEnds()
        {
            Quiet();
            using (App app = Start())
            {
                // By default Close only hides the form, and the program keeps running.
                app.Post(() => app.Form.Close());
                Device.WaitFor(() => !app.Do(() => app.Form.Visible));
                Assert.True(app.Running);
                object icon = app.Get<object>("myNotifyIcon");
                // The notify icon's private myIcon_Click is invoked by reflection, as a tap on the
                // tray icon would, and it shows the form again.
                app.Do(() => icon.GetType().GetMethod("myIcon_Click", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(icon, new object[] { null, EventArgs.Empty }));
                Assert.True(app.Do(() => app.Form.Visible));
                // Exit from the Tools menu is the way this default setup ends the program.
                app.Click("mnuToolsExit");
                Device.WaitFor(() => !app.Running);
            }
        }

        [Fact]
        public void LockdownValuesGreyOutTheirParts()
        {
            using (Quiet())
            {
                // Each Disable value set to 1 before the start greys out one part of the program.
                foreach (string name in new[] { "DisableAbout", "DisableRegistration", "DisableExit", "DisableServers", "DisableSyncOptions", "DisableAdvancedOptions" })
                    device.Set(name, 1);
                using (App app = Start())
                {
                    // Syncing still works with everything locked down.
                    app.Click("btnSyncNow");
                    app.WaitIdle();
                    Assert.Contains(ServerSet, device.Log);
                    // The About, Registration and Exit menu items and all three settings tabs are
                    // disabled.
                    foreach (string name in new[] { "mnuHelpAbout", "mnuToolsRegistration", "mnuToolsExit" })
                        Assert.False(app.Do(() => app.Get<MenuItem>(name).Enabled), name);
                    foreach (string name in new[] { "tabServers", "tabSync", "tabOptions" })
                        Assert.False(app.Do(() => app.Get<TabPage>(name).Enabled), name);
                }
            }
        }
    }
}
