/*
 * About screen: the constructor lays out a title label and a version label and fills in the
 * version from the running assembly, and the menu's single Done item closes the form.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace mTimeSync_SP
{
    // About form: the program's name and version
    public class frmAbout : System.Windows.Forms.Form
    {
        private System.Windows.Forms.MainMenu mainMenu1;
        private MenuItem btnOK;
        internal System.Windows.Forms.Label Label1;
        internal System.Windows.Forms.Label lblVersion;

        public frmAbout()
        {
            InitializeComponent();
            // lblVersion exists only after InitializeComponent has run, so this line must follow
            // it.
            lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.btnOK = new System.Windows.Forms.MenuItem();
            this.Label1 = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.btnOK);
            // 
            // btnOK
            // 
            this.btnOK.Text = "Done";
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // Label1
            // 
            this.Label1.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Bold);
            this.Label1.Location = new System.Drawing.Point(4, 4);
            this.Label1.Size = new System.Drawing.Size(168, 16);
            this.Label1.Text = "TimeSync";
            // 
            // lblVersion
            // 
            this.lblVersion.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.lblVersion.Location = new System.Drawing.Point(4, 22);
            this.lblVersion.Size = new System.Drawing.Size(168, 16);
            // 
            // frmAbout
            // 
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.Label1);
            this.Menu = this.mainMenu1;
            this.Text = "About";
        }

        // user clicked Done
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }
    }
}
