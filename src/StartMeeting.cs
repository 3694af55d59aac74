using System;
using System.Windows.Forms;

namespace DirectshowBroadcasterNamespace
{
    /// <summary>
    /// Asks for the network id, the network password and the user id.
    /// An invitation URL fills the network id and password.
    /// </summary>
    public class StartMeeting : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        public TextBox networkid;
        public TextBox networkpwd;
        public TextBox userid;
        private Button okbutton;
        private Button cancelbutton;

        public StartMeeting(string url)
        {
            InitializeComponent();
            string[] parts = (url ?? "").Split(new string[] { "?networkpwd=" }, StringSplitOptions.None);
            if (parts.Length == 2 && parts[0].StartsWith(Meeting.meshAddress))
            {
                networkid.Text = Uri.UnescapeDataString(parts[0].Substring(Meeting.meshAddress.Length));
                networkpwd.Text = Uri.UnescapeDataString(parts[1]);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.networkid = new System.Windows.Forms.TextBox();
            this.networkpwd = new System.Windows.Forms.TextBox();
            this.userid = new System.Windows.Forms.TextBox();
            this.okbutton = new System.Windows.Forms.Button();
            this.cancelbutton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.Text = "Network ID";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 41);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 20);
            this.label2.Text = "Password";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 67);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 20);
            this.label3.Text = "User ID";
            // 
            // networkid
            // 
            this.networkid.Location = new System.Drawing.Point(118, 12);
            this.networkid.Name = "networkid";
            this.networkid.Size = new System.Drawing.Size(160, 20);
            this.networkid.TabIndex = 0;
            // 
            // networkpwd
            // 
            this.networkpwd.Location = new System.Drawing.Point(118, 38);
            this.networkpwd.Name = "networkpwd";
            this.networkpwd.Size = new System.Drawing.Size(160, 20);
            this.networkpwd.TabIndex = 1;
            this.networkpwd.UseSystemPasswordChar = true;
            // 
            // userid
            // 
            this.userid.Location = new System.Drawing.Point(118, 64);
            this.userid.Name = "userid";
            this.userid.Size = new System.Drawing.Size(160, 20);
            this.userid.TabIndex = 2;
            // 
            // okbutton
            // 
            this.okbutton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okbutton.Location = new System.Drawing.Point(122, 96);
            this.okbutton.Name = "okbutton";
            this.okbutton.Size = new System.Drawing.Size(75, 23);
            this.okbutton.TabIndex = 3;
            this.okbutton.Text = "OK";
            // 
            // cancelbutton
            // 
            this.cancelbutton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelbutton.Location = new System.Drawing.Point(203, 96);
            this.cancelbutton.Name = "cancelbutton";
            this.cancelbutton.Size = new System.Drawing.Size(75, 23);
            this.cancelbutton.TabIndex = 4;
            this.cancelbutton.Text = "Cancel";
            // 
            // StartMeeting
            // 
            this.AcceptButton = this.okbutton;
            this.CancelButton = this.cancelbutton;
            this.ClientSize = new System.Drawing.Size(290, 131);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.networkid);
            this.Controls.Add(this.networkpwd);
            this.Controls.Add(this.userid);
            this.Controls.Add(this.okbutton);
            this.Controls.Add(this.cancelbutton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StartMeeting";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Start Meeting";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
