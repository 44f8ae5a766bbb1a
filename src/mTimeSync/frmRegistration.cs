/*
 * Shows and edits the registration code kept as the Registration string under stAppKey in HKLM.
 * Load and OK each open the key through the shared Registry helper, read or write only when the
 * handle is nonzero, and close it again, so no handle stays open between events. Every activation
 * turns the input panel on for typing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using EvveRix.Registry;

namespace mTimeSync
{
	/// <summary>
	/// Form for entering the registration code. OK saves it to the Registration value that
	/// frmMain checks when it is next activated; Cancel leaves the stored code as it was.
	/// </summary>
	public class frmRegistration : System.Windows.Forms.Form
	{
		public const string myAppName = "TimeSync";
		public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
		private EvveRix.Registry.Registry myRegistry;
		private System.Windows.Forms.MainMenu mainMenu1;
		private Microsoft.WindowsCE.Forms.InputPanel myInputPanel;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Panel panelRegistration;
		internal System.Windows.Forms.Label lblCode;
		internal System.Windows.Forms.TextBox txtCode;
		private System.Windows.Forms.Panel panelButtons;
		internal System.Windows.Forms.Button btnOK;
		internal System.Windows.Forms.Button btnCancel;

		public frmRegistration()
		{
			InitializeComponent();
			this.myRegistry = new Registry();
		}

		private void InitializeComponent()
		{
			this.label5 = new System.Windows.Forms.Label();
			this.panelRegistration = new System.Windows.Forms.Panel();
			this.lblCode = new System.Windows.Forms.Label();
			this.txtCode = new System.Windows.Forms.TextBox();
			this.myInputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.panelButtons = new System.Windows.Forms.Panel();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.label5.Location = new System.Drawing.Point(4, 6);
			this.label5.Size = new System.Drawing.Size(224, 16);
			this.label5.Text = "Registration";
			// 
			// panelRegistration
			// 
			this.panelRegistration.BackColor = System.Drawing.Color.Black;
			this.panelRegistration.Location = new System.Drawing.Point(0, 24);
			this.panelRegistration.Size = new System.Drawing.Size(320, 1);
			// 
			// lblCode
			// 
			this.lblCode.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblCode.Location = new System.Drawing.Point(4, 32);
			this.lblCode.Size = new System.Drawing.Size(184, 16);
			this.lblCode.Text = "Registration Code:";
			// 
			// txtCode
			// 
			this.txtCode.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtCode.Location = new System.Drawing.Point(4, 48);
			this.txtCode.Size = new System.Drawing.Size(232, 20);
			this.txtCode.Text = "";
			// 
			// panelButtons
			// 
			this.panelButtons.Controls.Add(this.btnCancel);
			this.panelButtons.Controls.Add(this.btnOK);
			this.panelButtons.Location = new System.Drawing.Point(62, 76);
			this.panelButtons.Size = new System.Drawing.Size(116, 32);
			// 
			// btnCancel
			// 
			this.btnCancel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnCancel.Location = new System.Drawing.Point(60, 0);
			this.btnCancel.Size = new System.Drawing.Size(56, 24);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnOK
			// 
			this.btnOK.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnOK.Size = new System.Drawing.Size(56, 24);
			this.btnOK.Text = "OK";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// frmRegistration
			// 
			this.ClientSize = new System.Drawing.Size(314, 288);
			this.Controls.Add(this.panelButtons);
			this.Controls.Add(this.txtCode);
			this.Controls.Add(this.lblCode);
			this.Controls.Add(this.panelRegistration);
			this.Controls.Add(this.label5);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = myAppName;
			this.Load += new System.EventHandler(this.frmRegistration_Load);
			this.Activated += new System.EventHandler(this.frmRegistration_Activated);
		}

		private void frmRegistration_Activated(object sender, System.EventArgs e)
		{
			// This runs on every activation, not just the first, so the input panel is on again
			// whenever the form comes back to the front.
			this.myInputPanel.Enabled = true;
		}

		private void frmRegistration_Load(object sender, System.EventArgs e)
		{
			uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmRegistration.stAppKey);
			if (hKeyApp != 0) {
				this.txtCode.Text = this.myRegistry.ReadString(hKeyApp, "Registration"); }
			this.myRegistry.CloseKey(hKeyApp);
			// Focus goes to the code box after loading, so typing starts there.
			this.txtCode.Focus();
		}

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmRegistration.stAppKey);
			if (hKeyApp != 0) {
				// Surrounding spaces are dropped before saving, so " ABC " is stored as "ABC";
				// with a zero handle nothing is written, but the form still closes.
				this.myRegistry.WriteString(hKeyApp, "Registration", "REG_SZ", this.txtCode.Text.Trim()); }
			this.myRegistry.CloseKey(hKeyApp);
			this.Close();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
