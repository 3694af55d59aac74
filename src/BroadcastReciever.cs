using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows.Forms;

namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// Shows the video, or plays the sound, of one channel of another user.
    /// Closed by the user it only hides until FinishedTransmission.
    /// </summary>
    public class BroadcastReciever : Form
    {
        public PictureBox pictureBox1;
        public Button button1;
        private bool muted = false;
        private BlockingCollection<byte[]> sounds = new BlockingCollection<byte[]>();

        public BroadcastReciever(Meeting meeting)
        {
            InitializeComponent();
            Thread player = new Thread(PlaySounds);
            player.IsBackground = true;
            player.Start();
        }

        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            // 
            // button1
            // 
            this.button1.Dock = System.Windows.Forms.DockStyle.Top;
            this.button1.Name = "button1";
            this.button1.Text = "Mute";
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // BroadcastReciever
            // 
            this.ClientSize = new System.Drawing.Size(320, 240);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.button1);
            this.Name = "BroadcastReciever";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.BroadcastReciever_FormClosing);
            this.ResumeLayout(false);
        }

        public void PlayVideo(byte[] data)
        {
            Image old = pictureBox1.Image;
            pictureBox1.Image = new Bitmap(Image.FromStream(new MemoryStream(data)));
            if (old != null) old.Dispose();
        }

        public void PlayAudio(byte[] data)
        {
            button1.Visible = true;
            pictureBox1.Visible = false;
            if (!muted) sounds.Add(data);
        }

        /// <summary>
        /// Play the received WAV chunks one after the other.
        /// </summary>
        private void PlaySounds()
        {
            foreach (byte[] data in sounds.GetConsumingEnumerable())
                new SoundPlayer(new MemoryStream(data)).PlaySync();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            muted = !muted;
            button1.Text = muted ? "Unmute" : "Mute";
        }

        private void BroadcastReciever_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (ChannelSingleton.getInstance().getReceptionHashtable().ContainsValue(this))
            {
                e.Cancel = true;
                Hide();
            }
            else sounds.CompleteAdding();
        }
    }
}
