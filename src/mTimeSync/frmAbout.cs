/*
 * About box: the constructor builds the heading, the divider line, the version label and the OK
 * button, then fills in the version, and OK closes the form.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace mTimeSync
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class frmAbout : System.Windows.Forms.Form
	{
		public const string myAppName = "TimeSync";
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Panel panelAbout;
		internal System.Windows.Forms.Label lblVersion;
		internal System.Windows.Forms.Button btnOK;

		public frmAbout()
		{
			InitializeComponent();
			this.lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.label5 = new System.Windows.Forms.Label();
			this.panelAbout = new System.Windows.Forms.Panel();
			this.lblVersion = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.label5.Location = new System.Drawing.Point(4, 6);
			this.label5.Size = new System.Drawing.Size(224, 16);
			this.label5.Text = "About " + myAppName;
			// 
			// panelAbout
			// 
			this.panelAbout.BackColor = System.Drawing.Color.Black;
			this.panelAbout.Location = new System.Drawing.Point(0, 24);
			this.panelAbout.Size = new System.Drawing.Size(320, 1);
			// 
			// lblVersion
			// 
			this.lblVersion.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblVersion.Location = new System.Drawing.Point(4, 32);
			this.lblVersion.Size = new System.Drawing.Size(232, 16);
			// 
			// btnOK
			// 
			this.btnOK.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnOK.Location = new System.Drawing.Point(4, 56);
			this.btnOK.Size = new System.Drawing.Size(56, 24);
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// frmAbout
			// 
			this.ClientSize = new System.Drawing.Size(314, 288);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.lblVersion);
			this.Controls.Add(this.panelAbout);
			this.Controls.Add(this.label5);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = myAppName;
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
