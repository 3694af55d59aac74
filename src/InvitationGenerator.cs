using System;
using System.Windows.Forms;
using DirectshowBroadcasterNamespace;

namespace Invitation
{
    /// <summary>
    /// Shows the invitation URL of a meeting: its mesh address and password.
    /// Starting the program with the URL fills the start dialog.
    /// </summary>
    public class InvitationGenerator : Form
    {
        public TextBox urltext;

        public InvitationGenerator(string networkid, string networkpwd)
        {
            InitializeComponent();
            urltext.Text = Meeting.meshAddress + Uri.EscapeDataString(networkid) + "?networkpwd=" + Uri.EscapeDataString(networkpwd);
        }

        private void InitializeComponent()
        {
            this.urltext = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // urltext
            // 
            this.urltext.Dock = System.Windows.Forms.DockStyle.Fill;
            this.urltext.Name = "urltext";
            this.urltext.ReadOnly = true;
            this.urltext.TabIndex = 0;
            // 
            // InvitationGenerator
            // 
            this.ClientSize = new System.Drawing.Size(460, 22);
            this.Controls.Add(this.urltext);
            this.Name = "InvitationGenerator";
            this.Text = "Invitation URL";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
