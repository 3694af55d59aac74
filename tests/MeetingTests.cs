/*
 * Drives the meeting application through its real forms in xUnit tests. The static constructor
 * starts one STA thread running a message loop and a relay on a free loopback port, and publishes
 * that port in MESH_RELAY. Each test runs its whole body on the UI thread through OnUiThread.
 * Modal dialogs block that thread, so When answers them from background threads that poll
 * Application.OpenForms and post the answer back. WaitFor pumps messages while it polls, so
 * network events reach the forms while a test waits, and each test uses its own network name.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DirectshowBroadcasterNamespace;
using Xunit;

/// <summary>
/// Each test joins Meetings on a network of its own, through the mesh relay
/// stand-in, on one UI thread (Mono posts every service call to the first).
/// </summary>
public class MeetingTests
{
    /// <summary>
    /// A control created on the UI thread; Invoke on it runs code on that thread.
    /// </summary>
    static Control ui;

    static MeetingTests()
    {
        // Blocks the constructor until the control's handle exists, because Invoke on a control
        // without a handle fails.
        ManualResetEvent ready = new ManualResetEvent(false);
        Control control = null;
        // Application.Run keeps this thread pumping messages, and IsBackground lets the process
        // exit without stopping it.
        Thread t = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        // WinForms needs an STA thread, and the apartment state can only be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.WaitOne();
        ui = control;
        // Port 0 lets the system choose a free port, which is read back from LocalEndpoint below.
        TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        new Thread(() => MeshRelay.Relay.Run(relay)) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("MESH_RELAY", "127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port);
    }

    static void OnUiThread(Action test)
    {
        // Invoke blocks until the test body returns, and an exception thrown by an assertion is
        // raised again here, so xUnit sees the failure.
        ui.Invoke(test);
    }

    /// <summary>
    /// Answer the first dialog that which picks, from its own modal loop.
    /// </summary>
    static void When(Func<Form, bool> which, Action<Form> answer, int wait = 20)
    {
        new Thread(() =>
        {
            Form f = null;
            while (f == null)
            {
                Thread.Sleep(wait);
                // Enumerating OpenForms while the UI thread opens or closes a form can throw
                // InvalidOperationException; the poll then tries again. Forms that are not yet
                // visible are skipped.
                try { f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x)); }
                catch (InvalidOperationException) { }
            }
            // BeginInvoke does not wait, so the answer runs on the UI thread inside the dialog's
            // own modal loop while the poller thread ends.
            f.BeginInvoke(answer, f);
        }) { IsBackground = true }.Start();
    }

    static Meeting Join(string user, string network, string password)
    {
        // The answer is armed before the Meeting is created, so a StartMeeting dialog shown while
        // creating or showing it is filled in and confirmed.
        When(f => f is StartMeeting, f =>
        {
            StartMeeting dlg = (StartMeeting)f;
            dlg.networkid.Text = network;
            dlg.networkpwd.Text = password;
            dlg.userid.Text = user;
            // Setting DialogResult on a modal form closes it and ends its modal loop.
            dlg.DialogResult = DialogResult.OK;
        });
        Meeting m = new Meeting("");
        m.Show();
        return m;
    }

    /// <summary>
    /// With the default of 10 seconds and 20 ms sleeps this makes at most about 500 polls. The
    /// final call to done() lets a condition that turns true at the deadline still count.
    /// </summary>
    static bool WaitFor(Func<bool> done, int seconds = 10)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            // The test occupies the UI thread, so DoEvents is what lets queued messages and
            // invoked calls run.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return done();
    }

    static T Find<T>(Control parent, string name) where T : Control
    {
        // Searches all descendants; if no control has the name, indexing [0] throws.
        return (T)parent.Controls.Find(name, true)[0];
    }

    static string History(Meeting m) { return Find<TextBox>(m, "chathistory").Text; }
    static ListBox.ObjectCollection Users(Meeting m) { return Find<ListBox>(m, "chatuserlistbox").Items; }
    /// <summary>
    /// Reads a private instance field by reflection.
    /// </summary>
    static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    static System.Collections.Generic.IEnumerable<Control> All(Control parent)
    {
        // Depth-first: each control comes before its own children.
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    static void Menu(Meeting m, string name)
    {
        // Clicks the first drop-down entry when the item has any, otherwise the item itself.
        ToolStripMenuItem item = (ToolStripMenuItem)m.MainMenuStrip.Items.Find(name, true)[0];
        (item.DropDownItems.Count > 0 ? item.DropDownItems[0] : item).PerformClick();
    }

    static Form Window(Func<Form, bool> which)
    {
        Form f = null;
        // The assignment inside the lambda keeps the form that was found, so it can be returned.
        Assert.True(WaitFor(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && which(x))) != null));
        return f;
    }

    /// <summary>
    /// Answer a file dialog when it opens: pick file, or cancel when null.
    /// </summary>
    static void Answer(string title, string file, int wait = 20)
    {
        When(x => x.Text.StartsWith(title), f =>
        {
            // The text goes into the first editable (DropDown-style) combo box found under the
            // dialog.
            if (file != null) All(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
            (file == null ? f.CancelButton : f.AcceptButton).PerformClick();
        }, wait);
    }

    [Fact]
    public void MembersSeeEachOtherJoinAndChat()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "chat", "pwd");
            Meeting bob = Join("bob", "chat", "pwd");
            Assert.Equal("Meeting: alice", alice.Text);
            Assert.True(WaitFor(() => Users(alice).Contains("bob") && Users(bob).Contains("alice")));
            Assert.Contains("bob has joined the meeting.", History(alice));

            // A whitespace-only message is submitted. The assertion at the end checks that no
            // "alice:" line appears for it on either side.
            Find<TextBox>(alice, "chattext").Text = "   ";
            Find<Button>(alice, "button1").PerformClick();
            Find<TextBox>(bob, "chattext").Text = "hello";
            Find<Button>(bob, "button1").PerformClick();
            Assert.True(WaitFor(() => History(alice).Contains("bob: hello") && History(bob).Contains("bob: hello")));
            Assert.DoesNotContain("alice:", History(alice) + History(bob));
        });
    }

    [Fact]
    public void LeftMeetingRemovesTheMember()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "leave", "pwd");
            Meeting bob = Join("bob", "leave", "pwd");
            Assert.True(WaitFor(() => Users(alice).Contains("bob")));
            ((IMeeting)Field(bob, "channel")).LeftMeeting("bob");
            Assert.True(WaitFor(() => !Users(alice).Contains("bob")));
            Assert.Contains("bob has left the meeting.", History(alice));
        });
    }

    [Fact]
    public void WrongPasswordKeepsANodeOut()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "locked", "right");
            Meeting mallory = Join("mallory", "locked", "wrong");
            Meeting bob = Join("bob", "locked", "right");
            Assert.True(WaitFor(() => Users(alice).Contains("bob")));
            // A condition that is never true turns this into four seconds of message pumping, so
            // mallory has time to appear if she would.
            WaitFor(() => false, 4);
            Assert.DoesNotContain("mallory", Users(alice).Cast<string>());
            // mallory's own list holds only herself.
            Assert.Equal(new[] { "mallory" }, Users(mallory).Cast<string>());
        });
    }

    [Fact]
    public void SentFileArrivesIdenticalOrIsRefused()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "files", "pwd");
            Meeting bob = Join("bob", "files", "pwd");
            string sent = Path.GetTempFileName(), saved = sent + ".saved";
            byte[] data = new byte[250000];
            // A fixed seed gives the same 250000 bytes on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(sent, data);
            File.WriteAllBytes(saved, new byte[300000]); // a longer file, replaced after the overwrite prompt

            Answer("Select the file to send", sent);
            Answer("Where do you want to save the file sent by alice", saved, 1000);
            // Confirms the first message box, the overwrite prompt for the existing file.
            When(x => x.GetType().Name == "MessageBoxForm", f => f.DialogResult = DialogResult.OK);
            Menu(alice, "sendFileToolStripMenuItem");
            // The next message box is waited for and closed before the saved file is compared byte
            // for byte.
            Form finished = Window(x => x.GetType().Name == "MessageBoxForm");
            finished.Invoke((Action)finished.Close);
            Assert.Equal(data, File.ReadAllBytes(saved));

            Answer("Select the file to send", sent);
            // Cancelling the save dialog makes bob refuse, and his refusal message is expected in
            // alice's history.
            Answer("Where do you want to save the file sent by alice", null);
            Menu(alice, "sendFileToolStripMenuItem");
            Assert.True(WaitFor(() => History(alice).Contains("bob: I refused to accept the transferred file named " + Path.GetFileName(sent))));
        });
    }

    /// <summary>
    /// alice and bob join network; alice starts broadcasting device 0 (camera) or 1 (microphone).
    /// </summary>
    static Form Broadcast(string network, int device)
    {
        Environment.SetEnvironmentVariable("CAMERA_IMAGES", Path.GetFullPath("data/camera"));
        Environment.SetEnvironmentVariable("MICROPHONE_WAV", Path.GetFullPath("data/sound.wav"));
        Meeting alice = Join("alice", network, "pwd");
        Join("bob", network, "pwd");
        Menu(alice, "broadcastToolStripMenuItem");
        Form broadcaster = Window(x => x is DirectshowBroadcaster);
        Find<ComboBox>(broadcaster, "comboBox1").SelectedIndex = device;
        Find<Button>(broadcaster, "button1").PerformClick();
        return broadcaster;
    }

    [Fact]
    public void VideoReachesTheOtherMemberUntilFinished()
    {
        OnUiThread(() =>
        {
            Form broadcaster = Broadcast("video", 0);
            BroadcastReciever video = (BroadcastReciever)Window(x => x.Text.StartsWith("Video: alice["));
            Assert.True(WaitFor(() => video.pictureBox1.Image != null));
            // Stopping the broadcast is expected to close the receiver window.
            Find<Button>(broadcaster, "button2").PerformClick();
            Assert.True(WaitFor(() => video.IsDisposed));
        });
    }

    [Fact]
    public void AudioOpensTheAudioWindow()
    {
        OnUiThread(() =>
        {
            Form broadcaster = Broadcast("audio", 1);
            BroadcastReciever audio = (BroadcastReciever)Window(x => x.Text.StartsWith("Audio: alice["));
            // The audio window is expected to be 150 pixels high, with its button shown and its
            // picture hidden.
            Assert.Equal(150, audio.Height);
            Assert.True(audio.button1.Visible);
            Assert.False(audio.pictureBox1.Visible);
            broadcaster.Close();
            Assert.True(WaitFor(() => audio.IsDisposed));
        });
    }

    [Fact]
    public void InvitationUrlFillsTheStartDialog()
    {
        OnUiThread(() =>
        {
            // The password holds characters that have special meaning in URLs, so the invitation
            // URL must carry them through to the dialog unchanged.
            Invitation.InvitationGenerator invitation = new Invitation.InvitationGenerator("team 1&2", "p@ss w&rd?=#%");
            StartMeeting dlg = new StartMeeting(invitation.urltext.Text);
            Assert.Equal("team 1&2", dlg.networkid.Text);
            Assert.Equal("p@ss w&rd?=#%", dlg.networkpwd.Text);
        });
    }

    [Fact]
    public void UnreadableInvitationLeavesTheFieldsEmpty()
    {
        OnUiThread(() =>
        {
            StartMeeting dlg = new StartMeeting("http://localhost/team?networkpwd=x");
            // The URL has no network id. Joining the two fields checks in one assertion that both
            // are left empty.
            Assert.Equal("", dlg.networkid.Text + dlg.networkpwd.Text);
        });
    }

    [Fact]
    public void ChangeSkinCyclesTheBuiltInSkins()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "skins", "pwd");
            Sunisoft.IrisSkin.SkinEngine engine = (Sunisoft.IrisSkin.SkinEngine)Field(alice, "skinEngine1");
            int[] applied = Enumerable.Range(0, 4).Select(i => { Menu(alice, "skinsToolStripMenuItem"); return engine.AppliedSkin; }).ToArray();
            // The applied index advances by one on each click and wraps to 0 after index 2.
            Assert.Equal(new[] { 1, 2, 0, 1 }, applied);
        });
    }

    [Fact]
    public void AboutOpensTheSplashScreen()
    {
        OnUiThread(() =>
        {
            Meeting alice = Join("alice", "about", "pwd");
            Menu(alice, "helpToolStripMenuItem");
            // Window fails the test if the splash screen never becomes visible; otherwise it is
            // closed.
            Window(x => x is PNG.SplashScreen).Close();
        });
    }
}
