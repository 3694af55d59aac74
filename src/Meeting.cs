/*
 * Runs a chat, media and file-sharing meeting window that is also the single service object for a
 * password-protected peer mesh. It hosts itself as the IMeeting endpoint and calls the other peers
 * through a channel to the same mesh address. Incoming video and audio are posted to the UI
 * thread. Incoming file messages are chained onto one task so that start, data and end messages
 * run in the order they arrived. Outgoing "Proxy" methods stamp each call with this user's userid,
 * and most receiving handlers drop messages that carry that same userid. The constructor must
 * finish StartNetwork before anything uses channel.
 */
using System;
using System.ServiceModel;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Sunisoft.IrisSkin;

namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// Single instance mode is required because StartNetwork passes this form object to
    /// ServiceHost, so every peer call lands on this one instance.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Meeting : Form, IMeeting
    {
        private SkinEngine skinEngine1;
        /// <summary>
        /// Index into skinEngine1.AddtionalBuiltInSkins, advanced by the Change Skin menu item.
        /// </summary>
        private int currentSkin = 0;
        private OpenFileDialog openFileDialog1;
        private SaveFileDialog saveFileDialog1;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem broadcastToolStripMenuItem;
        private ToolStripMenuItem sendFileToolStripMenuItem;
        private ListBox chatuserlistbox;
        private TextBox chathistory;
        private TextBox chattext;
        private Button button1;
        private Timer timer1;
        private ToolStripMenuItem skinsToolStripMenuItem;
        private ToolStripMenuItem changeSkinToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem aboutMermaidMeetingToolStripMenuItem;
        private SkinCollectionItem skinCollectionItem1;
        private SkinCollectionItem skinCollectionItem2;
        private SkinCollectionItem skinCollectionItem3;
        private SplitContainer splitContainer1;
        private SplitContainer splitContainer2;
        private SplitContainer splitContainer3;
        private SplitContainer splitContainer4;
        private MermaidAM.MermaidAMCtrl mermaidAMCtrl1;
        private ToolStripMenuItem invitationsToolStripMenuItem;
        private ToolStripMenuItem generateInvitationURLToolStripMenuItem;
        private ServiceHost host;
        private ChannelFactory<IMeetingClient> channelFactory;
        /// <summary>
        /// Outgoing calls go through this proxy, which is typed as the same contract the form
        /// implements as a service.
        /// </summary>
        private IMeeting channel;


        /// <summary>
        /// Disposes the designer container, which holds timer1, before the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }



        /// <summary>
        /// Designer layout. splitContainer4 has a fixed top panel for mermaidAMCtrl1. Below it,
        /// splitContainer3 puts the chat history and user list above the input box and Send button.
        /// timer1 is enabled here with a 3000 ms interval, but its Tick handler is only attached at
        /// the end of the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Meeting));
            this.skinEngine1 = new Sunisoft.IrisSkin.SkinEngine(((System.ComponentModel.Component)(this)));
            this.skinCollectionItem1 = new Sunisoft.IrisSkin.SkinCollectionItem();
            this.skinCollectionItem2 = new Sunisoft.IrisSkin.SkinCollectionItem();
            this.skinCollectionItem3 = new Sunisoft.IrisSkin.SkinCollectionItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.broadcastToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sendFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.invitationsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.generateInvitationURLToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.skinsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changeSkinToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutMermaidMeetingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.chatuserlistbox = new System.Windows.Forms.ListBox();
            this.chathistory = new System.Windows.Forms.TextBox();
            this.chattext = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.splitContainer3 = new System.Windows.Forms.SplitContainer();
            this.splitContainer4 = new System.Windows.Forms.SplitContainer();
            this.mermaidAMCtrl1 = new MermaidAM.MermaidAMCtrl();
            this.menuStrip1.SuspendLayout();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.splitContainer3.Panel1.SuspendLayout();
            this.splitContainer3.Panel2.SuspendLayout();
            this.splitContainer3.SuspendLayout();
            this.splitContainer4.Panel1.SuspendLayout();
            this.splitContainer4.Panel2.SuspendLayout();
            this.splitContainer4.SuspendLayout();
            this.SuspendLayout();
            // 
            // skinEngine1
            // 
            this.skinEngine1.AddtionalBuiltInSkins.Add(this.skinCollectionItem1);
            this.skinEngine1.AddtionalBuiltInSkins.Add(this.skinCollectionItem2);
            this.skinEngine1.AddtionalBuiltInSkins.Add(this.skinCollectionItem3);
            this.skinEngine1.SerialNumber = "YOUR_IRISSKIN_SERIAL_NUMBER";
            this.skinEngine1.SkinFile = null;
            this.skinEngine1.SkinStreamMain = ((System.IO.Stream)(resources.GetObject("skinEngine1.SkinStreamMain")));
            // 
            // skinCollectionItem1
            // 
            this.skinCollectionItem1.SkinPassword = null;
            this.skinCollectionItem1.SkinSteam = ((System.IO.MemoryStream)(resources.GetObject("skinCollectionItem1.SkinSteam")));
            // 
            // skinCollectionItem2
            // 
            this.skinCollectionItem2.SkinPassword = null;
            this.skinCollectionItem2.SkinSteam = ((System.IO.MemoryStream)(resources.GetObject("skinCollectionItem2.SkinSteam")));
            // 
            // skinCollectionItem3
            // 
            this.skinCollectionItem3.SkinPassword = null;
            this.skinCollectionItem3.SkinSteam = ((System.IO.MemoryStream)(resources.GetObject("skinCollectionItem3.SkinSteam")));
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.broadcastToolStripMenuItem,
            this.sendFileToolStripMenuItem,
            this.invitationsToolStripMenuItem,
            this.skinsToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(683, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // broadcastToolStripMenuItem
            // 
            this.broadcastToolStripMenuItem.Name = "broadcastToolStripMenuItem";
            this.broadcastToolStripMenuItem.Size = new System.Drawing.Size(67, 20);
            this.broadcastToolStripMenuItem.Text = "Broadcast";
            this.broadcastToolStripMenuItem.Click += new System.EventHandler(this.broadcastToolStripMenuItem_Click);
            // 
            // sendFileToolStripMenuItem
            // 
            this.sendFileToolStripMenuItem.Name = "sendFileToolStripMenuItem";
            this.sendFileToolStripMenuItem.Size = new System.Drawing.Size(62, 20);
            this.sendFileToolStripMenuItem.Text = "Send File";
            this.sendFileToolStripMenuItem.Click += new System.EventHandler(this.sendFileToolStripMenuItem_Click);
            // 
            // invitationsToolStripMenuItem
            // 
            this.invitationsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.generateInvitationURLToolStripMenuItem});
            this.invitationsToolStripMenuItem.Name = "invitationsToolStripMenuItem";
            this.invitationsToolStripMenuItem.Size = new System.Drawing.Size(70, 20);
            this.invitationsToolStripMenuItem.Text = "Invitations";
            // 
            // generateInvitationURLToolStripMenuItem
            // 
            this.generateInvitationURLToolStripMenuItem.Name = "generateInvitationURLToolStripMenuItem";
            this.generateInvitationURLToolStripMenuItem.Size = new System.Drawing.Size(201, 22);
            this.generateInvitationURLToolStripMenuItem.Text = "Generate Invitation URL";
            this.generateInvitationURLToolStripMenuItem.Click += new System.EventHandler(this.generateInvitationURLToolStripMenuItem_Click);
            // 
            // skinsToolStripMenuItem
            // 
            this.skinsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.changeSkinToolStripMenuItem});
            this.skinsToolStripMenuItem.Name = "skinsToolStripMenuItem";
            this.skinsToolStripMenuItem.Size = new System.Drawing.Size(43, 20);
            this.skinsToolStripMenuItem.Text = "Skins";
            // 
            // changeSkinToolStripMenuItem
            // 
            this.changeSkinToolStripMenuItem.Name = "changeSkinToolStripMenuItem";
            this.changeSkinToolStripMenuItem.Size = new System.Drawing.Size(144, 22);
            this.changeSkinToolStripMenuItem.Text = "Change Skin";
            this.changeSkinToolStripMenuItem.Click += new System.EventHandler(this.changeSkinToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutMermaidMeetingToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // aboutMermaidMeetingToolStripMenuItem
            // 
            this.aboutMermaidMeetingToolStripMenuItem.Name = "aboutMermaidMeetingToolStripMenuItem";
            this.aboutMermaidMeetingToolStripMenuItem.Size = new System.Drawing.Size(198, 22);
            this.aboutMermaidMeetingToolStripMenuItem.Text = "About Mermaid Meeting";
            this.aboutMermaidMeetingToolStripMenuItem.Click += new System.EventHandler(this.aboutMermaidMeetingToolStripMenuItem_Click);
            // 
            // chatuserlistbox
            // 
            this.chatuserlistbox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chatuserlistbox.FormattingEnabled = true;
            this.chatuserlistbox.Location = new System.Drawing.Point(0, 0);
            this.chatuserlistbox.Name = "chatuserlistbox";
            this.chatuserlistbox.Size = new System.Drawing.Size(159, 368);
            this.chatuserlistbox.Sorted = true;
            this.chatuserlistbox.TabIndex = 1;
            // 
            // chathistory
            // 
            this.chathistory.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chathistory.Location = new System.Drawing.Point(0, 0);
            this.chathistory.Multiline = true;
            this.chathistory.Name = "chathistory";
            this.chathistory.ReadOnly = true;
            this.chathistory.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.chathistory.Size = new System.Drawing.Size(520, 370);
            this.chathistory.TabIndex = 2;
            // 
            // chattext
            // 
            this.chattext.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chattext.Location = new System.Drawing.Point(0, 0);
            this.chattext.Name = "chattext";
            this.chattext.Size = new System.Drawing.Size(592, 20);
            this.chattext.TabIndex = 3;
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Location = new System.Drawing.Point(0, 0);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(87, 26);
            this.button1.TabIndex = 4;
            this.button1.Text = "Send";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 3000;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.chattext);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.button1);
            this.splitContainer1.Size = new System.Drawing.Size(683, 38);
            this.splitContainer1.SplitterDistance = 592;
            this.splitContainer1.TabIndex = 5;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer2.Location = new System.Drawing.Point(0, 0);
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add(this.chathistory);
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add(this.chatuserlistbox);
            this.splitContainer2.Size = new System.Drawing.Size(683, 370);
            this.splitContainer2.SplitterDistance = 520;
            this.splitContainer2.TabIndex = 6;
            // 
            // splitContainer3
            // 
            this.splitContainer3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer3.Location = new System.Drawing.Point(0, 0);
            this.splitContainer3.Name = "splitContainer3";
            this.splitContainer3.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer3.Panel1
            // 
            this.splitContainer3.Panel1.Controls.Add(this.splitContainer2);
            // 
            // splitContainer3.Panel2
            // 
            this.splitContainer3.Panel2.Controls.Add(this.splitContainer1);
            this.splitContainer3.Size = new System.Drawing.Size(683, 412);
            this.splitContainer3.SplitterDistance = 370;
            this.splitContainer3.TabIndex = 7;
            // 
            // splitContainer4
            // 
            this.splitContainer4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer4.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer4.Location = new System.Drawing.Point(0, 24);
            this.splitContainer4.Name = "splitContainer4";
            this.splitContainer4.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer4.Panel1
            // 
            this.splitContainer4.Panel1.Controls.Add(this.mermaidAMCtrl1);
            // 
            // splitContainer4.Panel2
            // 
            this.splitContainer4.Panel2.Controls.Add(this.splitContainer3);
            this.splitContainer4.Size = new System.Drawing.Size(683, 514);
            this.splitContainer4.SplitterDistance = 98;
            this.splitContainer4.TabIndex = 8;
            // 
            // mermaidAMCtrl1
            // 
            this.mermaidAMCtrl1.Location = new System.Drawing.Point(55, 0);
            this.mermaidAMCtrl1.Margin = new System.Windows.Forms.Padding(0);
            this.mermaidAMCtrl1.Name = "mermaidAMCtrl1";
            this.mermaidAMCtrl1.Size = new System.Drawing.Size(568, 85);
            this.mermaidAMCtrl1.TabIndex = 0;
            // 
            // Meeting
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(683, 538);
            this.Controls.Add(this.splitContainer4);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "Meeting";
            this.Text = "Meeting";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel1.PerformLayout();
            this.splitContainer2.Panel2.ResumeLayout(false);
            this.splitContainer2.ResumeLayout(false);
            this.splitContainer3.Panel1.ResumeLayout(false);
            this.splitContainer3.Panel2.ResumeLayout(false);
            this.splitContainer3.ResumeLayout(false);
            this.splitContainer4.Panel1.ResumeLayout(false);
            this.splitContainer4.Panel2.ResumeLayout(false);
            this.splitContainer4.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }


        private System.ComponentModel.IContainer components = null;
        public string userid = "";
        public string networkid = "";
        public string networkpwd = "";
        /// <summary>
        /// Serializes the receiver-side file handlers around the fileid tables.
        /// </summary>
        private Object filereceiverlock = new Object();
        /// <summary>
        /// Held around each outgoing SendFileData call.
        /// </summary>
        private Object filesenderlock = new Object();
        /// <summary>
        /// Starts as a completed task. StartFile, SendFileData and EndFile each replace it with a
        /// continuation, so their work runs one step after another in call order.
        /// </summary>
        private System.Threading.Tasks.Task filereceiverqueue = System.Threading.Tasks.Task.FromResult(0);
        /// <summary>
        /// Bytes read per chunk before compression. A 25,000-byte file is read as 10,000, 10,000
        /// and 5,000 bytes.
        /// </summary>
        int transferchunksize = 10000;
        /// <summary>
        /// Both tables are keyed by the fileid string. One maps it to the open output stream and
        /// the other to the saved file's name.
        /// </summary>
        Hashtable fileidfilestream = new Hashtable();
        Hashtable fileidfilename = new Hashtable();
        /// <summary>
        /// Set while the window closes, and stops sending and accepting audio and video.
        /// </summary>
        bool shuttingdown = false;
        /// <summary>
        /// When true, the next timer tick exits the process and the close handler skips its
        /// confirmation.
        /// </summary>
        bool pendingClosure = false;
        public const string meshAddress = "net.p2p://MermaidMeeting-";
        /// <summary>
        /// The network password is appended to this value, and the result is used for both the
        /// binding and the peer credentials.
        /// </summary>
        public const string meshPassword = "MermaidMeeting-PWD-";



        /// <summary>
        /// Shows the StartMeeting dialog. On OK it starts the network, announces this user and
        /// lists itself; any other result exits the process.
        /// </summary>
        public Meeting(String url)
        {
            // Peer calls such as SendText and Joined update controls directly from non-UI threads.
            // Turning this check off stops WinForms from throwing on those updates.
            CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();

            this.Closing += new System.ComponentModel.CancelEventHandler(Meeting_Closing);
            StartMeeting dlg = new StartMeeting(url);
            DialogResult res = dlg.ShowDialog();
            if (res == DialogResult.OK)
            {
                networkid = dlg.networkid.Text;
                networkpwd = dlg.networkpwd.Text;
                userid = dlg.userid.Text;
                // Must run before channel.Joined, because channel is null until StartNetwork
                // creates it.
                StartNetwork();
                // Peers answer with JoinedResponse, which fills this user list.
                channel.Joined(userid);
                AddUserIfNotAlreadyAdded(userid);
                Text = "Meeting: " + userid;
                timer1.Enabled = true;
            }
            else
            {
                System.Environment.Exit(0);
            }

            // timer1 is already enabled, but ticks that arrive while the modal dialog runs have no
            // handler yet and do nothing.
            timer1.Tick += new EventHandler(timer1_Tick);
            chattext.KeyPress += new KeyPressEventHandler(chattext_KeyPress);
        }
        void chattext_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                this.SendTextProxy();
                // Marks the Enter key as handled so the character is not processed further by the
                // text box.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Every 3 seconds, re-sends this user's id to all peers, so peers that missed the Joined
        /// call still list it. AddUserIfNotAlreadyAdded ignores repeats.
        /// </summary>
        void timer1_Tick(object sender, EventArgs e)
        {
            if (pendingClosure)
            {
                System.Environment.Exit(0);
            }
            else if (channel != null) channel.JoinedResponse(userid);
        }

        /// <summary>
        /// Does nothing once the runtime has started shutting down. Otherwise it asks for
        /// confirmation unless pendingClosure is set, then notifies peers, ends this user's
        /// broadcasts, closes the receive windows and exits.
        /// </summary>
        void Meeting_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!System.Environment.HasShutdownStarted)
            {
                if (!pendingClosure && MessageBox.Show("Do you want to close the Meeting?", "Close Meeting Confirmation", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    e.Cancel = true;
                }
                else
                {
                    if (channel != null) channel.LeftMeeting(userid);
                    ChannelSingleton channelsingleton = ChannelSingleton.getInstance();
                    // Set before the loops so that ShareVideo, ShareAudio and the send proxies
                    // stop work during teardown.
                    shuttingdown = true;
                    foreach (string channelid in channelsingleton.getChannelHashtable().Keys)
                    {
                        FinishedTransmissionProxy(channelid);
                    }
                    foreach (string key in channelsingleton.getReceptionHashtable().Keys)
                    {
                        BroadcastReciever b = channelsingleton.getReception(key);
                        b.Close();
                    }
                    System.Environment.Exit(0);
                }
            }
        }

        /// <summary>
        /// Builds a NetPeerTcpBinding that uses PNRP resolution and a password credential, and
        /// wraps it with MeshRelay.MeshRelayBinding.Create. The same binding and address serve both
        /// the inbound host and the outbound channel factory. Any failure shows a message and exits
        /// with code -1.
        /// </summary>
        void StartNetwork()
        {
            try
            {
                Uri uri = new Uri(Meeting.meshAddress + networkid);
                NetPeerTcpBinding binding = new NetPeerTcpBinding();
                binding.Resolver.Mode = System.ServiceModel.PeerResolvers.PeerResolverMode.Pnrp;
                binding.Security.Transport.CredentialType = PeerTransportCredentialType.Password;
                //These values need to be large for video/audio transmission. 
                //If we just send text/chat then these values could be much SMALLER
                //it will take up less computer memory
                binding.MaxBufferPoolSize = 10000000;
                // The reader quotas are raised to their maximum so that large byte arrays in media
                // and file messages can be deserialized.
                binding.ReaderQuotas.MaxDepth = int.MaxValue;
                binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
                binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                binding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                // Caps any single received message at 10,000,000 bytes, whether it carries a media
                // frame or a compressed file chunk.
                binding.MaxReceivedMessageSize = 10000000;

                System.ServiceModel.Channels.Binding meshbinding = MeshRelay.MeshRelayBinding.Create(binding, meshPassword + networkpwd);
                // Hosts this existing instance, which is why the class uses
                // InstanceContextMode.Single.
                host = new ServiceHost(this);
                host.AddServiceEndpoint(typeof(IMeeting),
                    meshbinding, uri);
                host.Credentials.Peer.MeshPassword = meshPassword + networkpwd;
                host.Open();

                channelFactory = new ChannelFactory<IMeetingClient>(
                    meshbinding, new EndpointAddress(uri));
                channelFactory.Credentials.Peer.MeshPassword = meshPassword + networkpwd;
                channel = channelFactory.CreateChannel();
            }
            catch (Exception)
            {
                MessageBox.Show("Error in starting Peer to Peer framework and dependent components. Please reinstall the appliction and restart the computer to fix the problem.");
                System.Environment.Exit(-1);
            }
        }

        void StopNetwork()
        {
        }

        delegate void recieverInvoker(object o);
        /// <summary>
        /// Wraps the frame and posts it to the UI thread with BeginInvoke, so the service call
        /// returns without waiting for playback.
        /// </summary>
        public void ShareVideo(string userid, string channelid, byte[] data)
        {
            if (!shuttingdown)
            {
                recieverInvoker b = ThreadedShareVideo;
                this.BeginInvoke(b, new Object[] { new AudioVideoData2(userid, channelid, data) });
            }
        }

        /// <summary>
        /// Display and play the video sent by the broadcaster.
        /// </summary>
        /// <param name="o">the AudioVideoData2 object</param>
        public void ThreadedShareVideo(object o)
        {
            lock (this)
            {
                try
                {
                    AudioVideoData2 av = (AudioVideoData2)o;
                    // Frames from this window's own userid are ignored.
                    if (!av.userid.Equals(userid))
                    {
                        ChannelSingleton channelsingleton = ChannelSingleton.getInstance();
                        // One receiver window is kept per (userid, channelid) pair. The first
                        // frame for a pair creates and registers a window, and later frames reuse
                        // it.
                        if (channelsingleton.doesReceptionExist(av.userid, av.channelid))
                        {
                            BroadcastReciever b = channelsingleton.getReception(av.userid, av.channelid);
                            // Makes a window that was hidden visible again before playing.
                            b.Visible = true;
                            b.PlayVideo(av.data);
                        }
                        else
                        {
                            BroadcastReciever b = new BroadcastReciever(this);
                            channelsingleton.registerReception(av.userid, av.channelid, b);
                            b.Text = "Video: " + av.userid + "[" + av.channelid + "]";
                            b.Show();
                            b.PlayVideo(av.data);
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        public void ShareAudio(string userid, string channelid, byte[] data)
        {
            if (!shuttingdown)
            {
                recieverInvoker b = ThreadedShareAudio;
                this.BeginInvoke(b, new Object[] { new AudioVideoData2(userid, channelid, data) });
            }
        }

        /// <summary>
        /// Display and play the audio sent by the broadcaster.
        /// </summary>
        /// <param name="o">the AudioVideoData2 object</param>
        public void ThreadedShareAudio(object o)
        {
            lock (this)
            {
                try
                {
                    AudioVideoData2 av = (AudioVideoData2)o;
                    if (!av.userid.Equals(userid))
                    {
                        ChannelSingleton channelsingleton = ChannelSingleton.getInstance();
                        if (channelsingleton.doesReceptionExist(av.userid, av.channelid))
                        {
                            BroadcastReciever b = channelsingleton.getReception(av.userid, av.channelid);
                            b.Visible = true;
                            b.PlayAudio(av.data);
                            // Switches an existing window to audio mode: the button is shown and
                            // the picture box hidden.
                            b.button1.Visible = true;
                            b.pictureBox1.Visible = false;
                        }
                        else
                        {
                            BroadcastReciever b = new BroadcastReciever(this);
                            channelsingleton.registerReception(av.userid, av.channelid, b);
                            b.Text = "Audio: " + av.userid + "[" + av.channelid + "]";
                            b.Show();
                            // New audio windows are shortened to 150 pixels high.
                            b.Height = 150;
                            b.PlayAudio(av.data);
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }

        /// <summary>
        /// Close the display of the broadcaster in the receiving
        /// computer screen(s).
        /// </summary>
        /// <param name="userid">UserID of the Broadcaster</param>
        /// <param name="channelid">ChannelID that the Broadcaster streamed on</param>
        public void FinishedTransmission(string userid, string channelid)
        {
            if (!userid.Equals(this.userid))
            {
                ChannelSingleton channelsingleton = ChannelSingleton.getInstance();
                if (channelsingleton.doesReceptionExist(userid, channelid))
                {
                    BroadcastReciever b = channelsingleton.getReception(userid, channelid);
                    // The reception is deregistered before the window closes, so a later frame on
                    // the same pair opens a fresh window.
                    channelsingleton.deregisterReception(userid, channelid);
                    b.Close();
                }
            }
        }

        /// <summary>
        /// One user has joined and is asking for everybody else who is
        /// on-line to respond back with their userids.
        /// The peer to peer framework does not provided any means of sending
        /// information to everybody else online. The network has to be
        /// manually constructed
        /// </summary>
        /// <param name="userid">userid of recently joined meeting</param>
        public void Joined(string userid)
        {
            // Lists the newcomer and replies with this user's id, so the joiner learns about this
            // peer.
            if (!userid.Equals(this.userid))
            {
                AddUserIfNotAlreadyAdded(userid);
                channel.JoinedResponse(this.userid);
            }
        }

        /// <summary>
        /// received by the joiner when an existing meeting user sends
        /// its userid.
        /// </summary>
        /// <param name="userid">userid of an existing online meeting user.</param>
        public void JoinedResponse(string userid)
        {
            if (!userid.Equals(this.userid))
            {
                AddUserIfNotAlreadyAdded(userid);
            }
        }

        /// <summary>
        /// Add user to chat userlist if it does not exist yet there.
        /// This gets called in 3 scenarios:
        /// 1) I joined. I get a Joined response.
        /// 2) Somebody joined and sent me a Joined request.
        /// 3) Somebody sent me a Joined response because I sent a Joined request
        /// </summary>
        /// <param name="userid">userid of another user</param>
        public void AddUserIfNotAlreadyAdded(string userid)
        {
            // The check keeps duplicate Joined, JoinedResponse and timer announcements from adding
            // a name twice. The list box is sorted.
            if (!chatuserlistbox.Items.Contains(userid))
            {
                chatuserlistbox.Items.Add(userid);
                chathistory.Text += userid + " has joined the meeting.\r\n";
            }
        }

        /// <summary>
        /// Remove the user of the given userid from the
        /// list of online people chatting in the current
        /// meeting.
        /// </summary>
        /// <param name="userid">userid of the user who is no longer online</param>
        public void LeftMeeting(string userid)
        {
            if (!userid.Equals(this.userid))
            {
                chatuserlistbox.Items.Remove(userid);
                chathistory.Text += userid + " has left the meeting.\r\n";
            }
        }

        /// <summary>
        /// Add the text sent by a particular user.
        /// </summary>
        /// <param name="userid">The sender of the text.</param>
        /// <param name="text">The text to be sent to everybody else in the meeting</param>
        public void SendText(string userid, string text)
        {
            // Has no userid filter, so every delivered message is appended, including one that
            // carries this window's own userid.
            lock (this)
            {
                chathistory.Text = chathistory.Text + userid + ": " + text + "\r\n";
                // Moves the caret to the end and scrolls there, so the newest line is visible.
                chathistory.SelectionStart = chathistory.Text.Length;
                chathistory.ScrollToCaret();
            }
        }

        public void SendFileData(string userid, string fileid, byte[] data)
        {
            FileSenderObject o = new FileSenderObject(userid, fileid, data);
            // Queues the chunk behind earlier file messages, so it is written only after its
            // StartFile has finished.
            filereceiverqueue = filereceiverqueue.ContinueWith(t => ThreadedSendFileData(o));
        }

        public void ThreadedSendFileData(Object o)
        {
            FileSenderObject fso = (FileSenderObject)o;
            String sender = fso.userid;
            String fileid = fso.fileid;
            byte[] data = fso.data;

            lock (filereceiverlock)
            {
                if (!sender.Equals(userid))
                {
                    FileStream fs = (FileStream)fileidfilestream[fileid];
                    // With no stream for this fileid, because the file was refused or its
                    // StartFile was never seen, the chunk is dropped.
                    if (fs == null) return;
                    // Each chunk is decompressed on its own, matching the sender, which compresses
                    // each chunk separately.
                    data = SevenZip.Compression.LZMA.SevenZipHelper.Decompress(data);
                    fs.Write(data, 0, data.Length);
                }
            }
        }

        public void EndFile(string userid, string fileid)
        {
            FileSenderObject o = new FileSenderObject(userid, fileid, null);
            filereceiverqueue = filereceiverqueue.ContinueWith(t => ThreadedEndFile(o));
        }

        public void ThreadedEndFile(Object o)
        {
            FileSenderObject fso = (FileSenderObject)o;
            String sender = fso.userid;
            String fileid = fso.fileid;

            lock (filereceiverlock)
            {
                if (!sender.Equals(userid))
                {
                    FileStream fs = (FileStream)fileidfilestream[fileid];
                    // The end marker is ignored when no stream is registered for this fileid.
                    if (fs == null) return;
                    fs.Close();

                    String displayfilename = (String)fileidfilename[fileid];

                    fileidfilestream.Remove(fileid);
                    fileidfilename.Remove(fileid);

                    // Shows the notice on its own thread so the modal box does not hold the lock
                    // or block later queued file messages.
                    Thread t = new Thread(ThreadedFinishedDownloadDisplay);
                    t.Start("File '" + displayfilename + "' has finished downloading");
                }
            }
        }

        public void ThreadedFinishedDownloadDisplay(Object o)
        {
            string displaymessage = (string)o;
            MessageBox.Show(displaymessage);
        }

        public void StartFile(string userid, string fileid, string filename)
        {
            StartFileObject o = new StartFileObject(userid, fileid, filename);
            filereceiverqueue = filereceiverqueue.ContinueWith(t => ThreadedStartFile(o));
        }

        /// <summary>
        /// Runs on the queue's worker thread and shows the save dialog on the UI thread through
        /// Invoke. While the user decides, this task does not finish, so chunks that arrive in the
        /// meantime wait behind it.
        /// </summary>
        public void ThreadedStartFile(Object o)
        {
            StartFileObject sfo = (StartFileObject)o;
            String sender = sfo.userid;
            String fileid = sfo.fileid;
            String filename = sfo.filename;
            lock (filereceiverlock)
            {
                if (!sender.Equals(userid))
                {
                    saveFileDialog1.Title = "Where do you want to save the file sent by " + sender;
                    saveFileDialog1.FileName = filename;
                    if ((DialogResult)Invoke(new Func<DialogResult>(saveFileDialog1.ShowDialog)) != DialogResult.OK)
                    {
                        // A refusal registers no stream, so later chunks and the EndFile for this
                        // fileid are discarded.
                        channel.SendText(userid, "I refused to accept the transferred file named " + System.IO.Path.GetFileName(filename));
                        return;
                    }
                    FileStream fs = System.IO.File.Create(saveFileDialog1.FileName);
                    // Hashtable.Add throws on a duplicate key, so any old entry is removed first.
                    fileidfilestream.Remove(fileid);
                    fileidfilestream.Add(fileid, fs);
                    fileidfilename.Remove(fileid);
                    fileidfilename.Add(fileid, System.IO.Path.GetFileName(saveFileDialog1.FileName));
                }
            }
        }

        ///
        /// Region reserved for proxy methods.
        ///
        #region ProxyMethods

        public void SendVideoProxy(string channelid, byte[] data)
        {
            // Each proxy sends with this user's id so that receivers can skip their own traffic.
            if (!shuttingdown) channel.ShareVideo(userid, channelid, data);
        }

        public void SendAudioProxy(string channelid, byte[] data)
        {
            if (!shuttingdown) channel.ShareAudio(userid, channelid, data);
        }

        public void FinishedTransmissionProxy(string channelid)
        {
            channel.FinishedTransmission(userid, channelid);
        }

        public void SendFileProxy()
        {
            // Runs the file selection and transfer on a separate thread so the form stays
            // responsive.
            Thread t = new Thread(ThreadedSendFileProxy);
            t.Start();
        }

        public void ThreadedSendFileProxy()
        {
            openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Select the file to send";
            // The open dialog is shown on the UI thread through Invoke. Cancelling ends the
            // transfer before any message is sent.
            if ((DialogResult)Invoke(new Func<DialogResult>(openFileDialog1.ShowDialog)) != DialogResult.OK) return;
            string filename = openFileDialog1.FileName;
            channel.SendText(userid, "I'm sending a file named " + System.IO.Path.GetFileName(filename));
            // A fresh Guid tags the StartFile, every chunk and the EndFile of this transfer.
            Guid fileid = Guid.NewGuid();
            long filesize = (new System.IO.FileInfo(filename)).Length;
            // StartFile must go out before any chunk, because receivers write only to a stream
            // that StartFile created.
            channel.StartFile(userid, fileid.ToString(), System.IO.Path.GetFileName(filename));
            System.IO.FileStream fs = System.IO.File.OpenRead(filename);
            long filepointer = 0;
            // The pointer advances by the full chunk size, not by the bytes read. For a
            // 25,000-byte file it goes 0, 10,000, 20,000, 30,000, giving three reads.
            while (filepointer < filesize)
            {
                Application.DoEvents();
                byte[] chunk = new byte[transferchunksize];
                int len = fs.Read(chunk, 0, chunk.Length);
                // A short final read is copied into an exact-length array so that no trailing zero
                // bytes are sent.
                if (len != chunk.Length)
                {
                    byte[] bytearrayminimised = new byte[len];
                    Array.Copy(chunk, bytearrayminimised, len);
                    chunk = bytearrayminimised;
                }
                chunk = SevenZip.Compression.LZMA.SevenZipHelper.Compress(chunk);
                lock (filesenderlock)
                {
                    channel.SendFileData(userid, fileid.ToString(), chunk);
                }
                filepointer += transferchunksize;
            }
            fs.Close();
            // Tells receivers to close the stream and show the finished notice.
            channel.EndFile(userid, fileid.ToString());
        }

        public void SendTextProxy()
        {
            // Blank or whitespace-only input is not sent, but non-blank text is sent without
            // trimming.
            if (!chattext.Text.Trim().Equals(""))
            {
                channel.SendText(userid, chattext.Text);
                chattext.Text = "";
            }
        }

        #endregion


        ///
        /// Region reserved for UI event handlers.
        ///
        #region UIEventHandlers
        private void sendFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SendFileProxy();
        }

        private void broadcastToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens a broadcaster window that is tied to this meeting form.
            DirectshowBroadcaster video = new DirectshowBroadcaster(this);
            video.Text = "Broadcaster: " + userid;
            video.Show();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            SendTextProxy();
        }


        private void changeSkinToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Cycles through the extra skins. With three skins, the first click applies index 1,
            // then 2, then wraps to 0.
            currentSkin++;
            if (currentSkin == skinEngine1.AddtionalBuiltInSkins.Count) currentSkin = 0;
            skinEngine1.ApplyAdditionalBuiltInSkins(currentSkin);
            // Activates the skin engine the first time a skin is applied.
            if (!skinEngine1.Active) skinEngine1.Active = true;
        }

        private void aboutMermaidMeetingToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PNG.SplashScreen ss = new PNG.SplashScreen();
            ss.Show();
        }

        private void generateInvitationURLToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Gives the generator this meeting's network id and password.
            Invitation.InvitationGenerator ig = new Invitation.InvitationGenerator(networkid, networkpwd);
            ig.Show();
        }

        #endregion
    }
}
