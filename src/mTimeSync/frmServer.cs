/*
 * Edits one numbered time server entry kept under the application's HKLM registry key, as a host
 * name, a time string format and a port. Load reads the stored server count and fills the boxes
 * only when this entry's number is within it. Any edit sets boTouched, and both OK and closing the
 * form then check the three fields and offer to save them. Saving writes the three values and
 * raises the count when the entry is new. Test connects to the typed host and port and shows the
 * first bytes it sends back.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using EvveRix.Registry;
using System.Text;
using System.Net;
using System.Net.Sockets;



namespace mTimeSync
{
	/// <summary>
	/// Form for editing a single time server entry.
	/// </summary>
	public class frmServer : System.Windows.Forms.Form
	{
		//-----------------------------------------------------------------------------
		public bool boTouched = false;
		/// <summary>
		/// Number of the entry being edited, given to the constructor and used as the suffix of
		/// each registry value name, as in "TimeServer" + 2.
		/// </summary>
		public int inServer;
		/// <summary>
		/// Stored server count read in Load. A save compares inServer with it to decide whether the
		/// count must grow.
		/// </summary>
		public int inTimeServers;
		public const string myAppName = "TimeSync";
		public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
		/// <summary>
		/// Registry wrapper created in the constructor and shared by Load, Test and both save
		/// paths, each opening and closing the key itself.
		/// </summary>
		private EvveRix.Registry.Registry myRegistry;
		internal System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.MainMenu mainMenu1;
		private Microsoft.WindowsCE.Forms.InputPanel myInputPanel;
		internal System.Windows.Forms.TextBox txtServerString;
		internal System.Windows.Forms.TextBox txtServerPort;
		private System.Windows.Forms.Panel panelServer;
		internal System.Windows.Forms.Button btnTest;
		internal System.Windows.Forms.Button btnCancel;
		internal System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Panel panelButtons;
		internal System.Windows.Forms.Label lblString;
		internal System.Windows.Forms.Label lblServer;
		internal System.Windows.Forms.Label lblPort;
		private System.Windows.Forms.Label label5;
		public frmServer(int i)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.myRegistry = new Registry();
			this.inServer = i;
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label5 = new System.Windows.Forms.Label();
			this.panelServer = new System.Windows.Forms.Panel();
			this.txtServerString = new System.Windows.Forms.TextBox();
			this.lblString = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.lblServer = new System.Windows.Forms.Label();
			this.txtServerPort = new System.Windows.Forms.TextBox();
			this.lblPort = new System.Windows.Forms.Label();
			this.myInputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.panelButtons = new System.Windows.Forms.Panel();
			this.btnTest = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			// 
			// label5
			// 
			this.label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
			this.label5.Location = new System.Drawing.Point(4, 6);
			this.label5.Size = new System.Drawing.Size(224, 16);
			this.label5.Text = "Time Server";
			// 
			// panelServer
			// 
			this.panelServer.BackColor = System.Drawing.Color.Black;
			this.panelServer.Location = new System.Drawing.Point(0, 24);
			this.panelServer.Size = new System.Drawing.Size(320, 1);
			// 
			// txtServerString
			// 
			this.txtServerString.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtServerString.Location = new System.Drawing.Point(4, 88);
			this.txtServerString.Size = new System.Drawing.Size(196, 20);
			this.txtServerString.Text = "";
			this.txtServerString.TextChanged += new System.EventHandler(this.txtString_TextChanged);
			// 
			// lblString
			// 
			this.lblString.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblString.Location = new System.Drawing.Point(4, 72);
			this.lblString.Size = new System.Drawing.Size(184, 16);
			this.lblString.Text = "Time String Format:";
			// 
			// txtServer
			// 
			this.txtServer.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtServer.Location = new System.Drawing.Point(4, 48);
			this.txtServer.Size = new System.Drawing.Size(232, 20);
			this.txtServer.Text = "";
			this.txtServer.TextChanged += new System.EventHandler(this.txtServer_TextChanged);
			// 
			// lblServer
			// 
			this.lblServer.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblServer.Location = new System.Drawing.Point(4, 32);
			this.lblServer.Size = new System.Drawing.Size(108, 16);
			this.lblServer.Text = "Server Address:";
			// 
			// txtServerPort
			// 
			this.txtServerPort.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.txtServerPort.Location = new System.Drawing.Point(204, 88);
			this.txtServerPort.Size = new System.Drawing.Size(32, 20);
			this.txtServerPort.Text = "";
			this.txtServerPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
			// 
			// lblPort
			// 
			this.lblPort.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.lblPort.Location = new System.Drawing.Point(204, 72);
			this.lblPort.Size = new System.Drawing.Size(32, 16);
			this.lblPort.Text = "Port:";
			// 
			// panelButtons
			// 
			this.panelButtons.Controls.Add(this.btnTest);
			this.panelButtons.Controls.Add(this.btnCancel);
			this.panelButtons.Controls.Add(this.btnOK);
			this.panelButtons.Location = new System.Drawing.Point(32, 112);
			this.panelButtons.Size = new System.Drawing.Size(176, 32);
			// 
			// btnTest
			// 
			this.btnTest.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
			this.btnTest.Location = new System.Drawing.Point(120, 0);
			this.btnTest.Size = new System.Drawing.Size(56, 24);
			this.btnTest.Text = "Test";
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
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
			// frmServer
			// 
			this.ClientSize = new System.Drawing.Size(314, 288);
			this.Controls.Add(this.panelButtons);
			this.Controls.Add(this.txtServerPort);
			this.Controls.Add(this.lblPort);
			this.Controls.Add(this.txtServerString);
			this.Controls.Add(this.lblString);
			this.Controls.Add(this.txtServer);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.panelServer);
			this.Controls.Add(this.label5);
			this.Menu = this.mainMenu1;
			this.MinimizeBox = false;
			this.Text = myAppName;
			this.Resize += new System.EventHandler(this.frmServer_Resize);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.frmServer_Closing);
			this.Load += new System.EventHandler(this.frmServer_Load);
			this.Activated += new System.EventHandler(this.frmServer_Activated);

		}

		private void frmServer_Activated(object sender, System.EventArgs e)
		{
			this.myInputPanel.Enabled = true;
		}

		/// <summary>
		/// Clearing boTouched before Close makes frmServer_Closing skip its checks and prompt, so
		/// any edits are dropped without asking.
		/// </summary>
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.boTouched = false;
			this.Close();
		}

		/// <summary>
		/// These three handlers mark the form dirty on any edit. Text set from code in Load fires
		/// them too.
		/// </summary>
		private void txtServer_TextChanged(object sender, System.EventArgs e)
		{
			this.boTouched = true;
		}

		private void txtString_TextChanged(object sender, System.EventArgs e)
		{
			this.boTouched = true;
		}

		private void txtPort_TextChanged(object sender, System.EventArgs e)
		{
			this.boTouched = true;
		}

		/// <summary>
		/// Runs on every close, including Close calls from the buttons. When the form is touched it
		/// checks the server, then the string, then the port, and stops at the first failure. Each
		/// failure cancels the close.
		/// </summary>
		private void frmServer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (this.boTouched) {
				if (this.txtServer.Text.Length == 0) { 
					MessageBox.Show("Enter server name...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					e.Cancel = true;
					return; }
				if (this.txtServerString.Text.Length == 0) { 
					MessageBox.Show("Enter server string...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					e.Cancel = true;
					return; }
				// UInt16.TryParse accepts "123" and rejects "", "-1" and "70000", so only ports 0
				// to 65535 pass.
				if (!UInt16.TryParse(this.txtServerPort.Text, out _)) { 
					MessageBox.Show("Enter server port...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					e.Cancel = true;
					return; }
				DialogResult res = MessageBox.Show("Save changes?", frmServer.myAppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (res == DialogResult.Yes) {
					//Store changes
					uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmServer.stAppKey);
					if (hKeyApp != 0) { 
						// The port goes in as a one-character string whose character code is the
						// port number, so 37 becomes "%". The check above lets only a number from 0
						// to 65535 through.
						string st = Convert.ToString( Convert.ToChar(System.Convert.ToInt32(this.txtServerPort.Text)) );
						this.myRegistry.WriteString(hKeyApp, "TimeServerPort" + this.inServer.ToString(), "REG_DWORD", st);
						st = this.txtServer.Text;
						this.myRegistry.WriteString(hKeyApp, "TimeServer" + this.inServer.ToString(), "REG_SZ", st);
						st = this.txtServerString.Text;
						this.myRegistry.WriteString(hKeyApp, "TimeServerString" + this.inServer.ToString(), "REG_SZ", st);
						// A number beyond the stored count is a new entry, so the count becomes
						// this number. For example, with 3 stored, saving entry 4 sets TimeServers
						// to 4. The count goes in the same one-character form as the port.
						if (this.inServer > this.inTimeServers) {
							this.myRegistry.WriteString(hKeyApp, "TimeServers", "REG_DWORD", System.Convert.ToString(Convert.ToChar(this.inServer)));
						} }
					this.myRegistry.CloseKey(hKeyApp);
					return; }
				// No lets the close go ahead unsaved. Cancel keeps the form open with the edits
				// still in place.
				if (res == DialogResult.No) {
					return; }
				if (res == DialogResult.Cancel) {
					e.Cancel = true;
					return; } }
		}

		/// <summary>
		/// Uses the same checks and prompt as frmServer_Closing, but a failed check only shows a
		/// message, and a Cancel answer does nothing, so the form stays open and touched.
		/// </summary>
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			if (this.boTouched) {
				if (this.txtServer.Text.Length == 0) { 
					MessageBox.Show("Enter server name...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					return; }
				if (this.txtServerString.Text.Length == 0) { 
					MessageBox.Show("Enter server string...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					return; }
				if (!UInt16.TryParse(this.txtServerPort.Text, out _)) { 
					MessageBox.Show("Enter server port...", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
					return; }
				DialogResult res = MessageBox.Show("Save changes?", frmServer.myAppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
				if (res == DialogResult.Yes) {
					//Store changes
					uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmServer.stAppKey);
					if (hKeyApp != 0) { 
						string st = Convert.ToString( Convert.ToChar(System.Convert.ToInt32(this.txtServerPort.Text)) );
						this.myRegistry.WriteString(hKeyApp, "TimeServerPort" + this.inServer.ToString(), "REG_DWORD", st);
						st = this.txtServer.Text;
						this.myRegistry.WriteString(hKeyApp, "TimeServer" + this.inServer.ToString(), "REG_SZ", st);
						st = this.txtServerString.Text;
						this.myRegistry.WriteString(hKeyApp, "TimeServerString" + this.inServer.ToString(), "REG_SZ", st);
						if (this.inServer > this.inTimeServers) {
							this.myRegistry.WriteString(hKeyApp, "TimeServers", "REG_DWORD", System.Convert.ToString(Convert.ToChar(this.inServer))); } }
					this.myRegistry.CloseKey(hKeyApp);
					// Cleared before Close so that frmServer_Closing does not check and prompt a
					// second time.
					this.boTouched = false;
					this.Close();
					return; }
				
				if (res == DialogResult.No) {
					this.boTouched = false;
					this.Close();
					return; } }
			else {
				this.Close(); }
	}

		private void frmServer_Load(object sender, System.EventArgs e)
		{
			uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmServer.stAppKey);
			if (hKeyApp != 0) {
				// Only entries up to the stored count are read. A higher number is a new entry and
				// starts blank.
				this.inTimeServers = this.myRegistry.ReadDWord(hKeyApp, "TimeServers");
				if (this.inServer <= this.inTimeServers) {
					string st = this.myRegistry.ReadString(hKeyApp, "TimeServer" + this.inServer.ToString());
					if (st.Length > 0) {
						this.txtServer.Text = st; }
					st =  this.myRegistry.ReadString(hKeyApp, "TimeServerString" + this.inServer.ToString());
					if (st.Length > 0) {
						this.txtServerString.Text = st; }
					// A stored port of 0 leaves the port box empty, so the user has to type one
					// before the entry can be saved.
					int pt = this.myRegistry.ReadDWord(hKeyApp, "TimeServerPort" + this.inServer.ToString());
					if (pt > 0) {
						this.txtServerPort.Text = System.Convert.ToString(pt); }
				} else {
					this.txtServer.Text = "";
					this.txtServerString.Text = "";
					this.txtServerPort.Text = "";
					this.txtServer.Focus(); } }
			this.myRegistry.CloseKey(hKeyApp);

			// Reset last, because the Text assignments above set boTouched through the TextChanged
			// handlers. Otherwise closing an unedited form would prompt.
			this.boTouched = false;
			this.txtServer.Focus();
		}

		/// <summary>
		/// Tests the text currently in the boxes, which may not be saved yet.
		/// </summary>
		private void btnTest_Click(object sender, System.EventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			string stServerName = this.txtServer.Text;
			string stServerPort = this.txtServerPort.Text;
			int inNoDial = 0;

	
				uint hKeyApp = this.myRegistry.OpenKey("HKLM", frmServer.stAppKey);
				if (hKeyApp != 0) {
					// A nonzero NoDial skips the HTTP request below.
					inNoDial = this.myRegistry.ReadDWord(hKeyApp, "NoDial");
				}
				this.myRegistry.CloseKey(hKeyApp);
				// Any error from the request is swallowed and the response is closed unread. The
				// request only prompts the device to bring up a connection before the socket
				// opens.
				if (inNoDial == 0) { //Only connect if connection auto-connect is enabled
					HttpWebRequest req = (HttpWebRequest)WebRequest.Create ("http://www.vendor.example");
					req.Timeout=10;
					try {
						HttpWebResponse resp = (HttpWebResponse)req.GetResponse ();
						resp.Close(); }
					catch {
					}
				}
			//
			//Create a TCP Client
			//
			TcpClient soTCPClient = new TcpClient();	
			//
			// Create a buffer for storing received bytes
			//
			Byte[] recvBuffer = new Byte[64];
			bool boConnected = false;
			//
			// Create a string for building up text received
			//
			string serverResponse = "";
			try {
				//
				// Connect to the server on the given port
				//
				soTCPClient.Connect(stServerName, System.Convert.ToInt32(stServerPort));
				boConnected = true; }
			catch {
				boConnected = false;
				soTCPClient.Close();
				MessageBox.Show("Failed to connect: " + stServerName, frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1); } 

			if (boConnected == true) {
			//
			// Now read chars from the server
			//
					try {
						System.Net.Sockets.NetworkStream myReadStream = soTCPClient.GetStream();
						// The count of bytes read is not used. The buffer starts zeroed, so bytes
						// past a short reply stay 0.
						myReadStream.Read(recvBuffer, 0, 64 );

			//
			// Convert the received bytes to an ASCII string
			//
						serverResponse = Encoding.ASCII.GetString(recvBuffer, 0, 64);
						soTCPClient.Close();
						//Replace characters below chr(33) or above chr(122) with spaces
						string stCh = "";
						int inStreamLen = serverResponse.Length;
						// Each pass replaces every copy of an out-of-range character. Because each
						// swap is one character for one, the length stays inStreamLen. For
						// example, "12:00\r\n" followed by zeros becomes "12:00" and then spaces.
						for (int j = 0; j != inStreamLen; j++) {
							stCh = serverResponse.Substring(j, 1);
							if (string.CompareOrdinal(stCh, "!") < 0 || string.CompareOrdinal(stCh, "z") > 0) { //"!" = chr(33), "z" = chr(122)
								serverResponse = serverResponse.Replace(serverResponse.Substring(j, 1), " "); 
							}
						}
						// Removes the spaces left by the line ending and the unused part of the
						// buffer.
						serverResponse = serverResponse.TrimEnd();
					MessageBox.Show("NTP stream: '" + serverResponse + "'", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
				} catch {
					soTCPClient.Close();
					MessageBox.Show("Failed to read NTP stream.", frmServer.myAppName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				}
			}
			// Flip back to original cursor
			Cursor.Current = Cursors.Default;

		}

		/// <summary>
		/// Sizes track the client width. At width 240 the server box is 232 wide, the string box
		/// 196, the port sits at 204 and the buttons at 32, which matches the designer layout.
		/// </summary>
		private void frmServer_Resize(object sender, System.EventArgs e)
		{
			this.txtServer.Width = this.ClientRectangle.Width - 8;
			this.txtServerString.Width = this.ClientRectangle.Width - 44;
			this.lblPort.Left = this.ClientRectangle.Width - 36;
			this.txtServerPort.Left = this.ClientRectangle.Width - 36;
			this.panelButtons.Left = this.ClientRectangle.Width/2 - this.panelButtons.Width/2;

		}



	}
}
