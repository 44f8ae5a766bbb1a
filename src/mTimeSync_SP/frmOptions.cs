/*
 * A settings form for the time-sync options. On load it reads nine values from a registry key
 * under HKLM into Yes/No and numeric combo boxes. Done writes them back; Cancel only hides the
 * form. NoAutoSync, NoDial, DoNotWake, NoMinimize and DoNotMoveDown store 1 for "No", while
 * DisableAudio and AllowClose store 1 for "Yes". The minimize choice also rewrites a startup
 * shortcut file by adding or removing a trailing " m". All controls sit on one panel, which
 * scrolls by moving its Top with the scroll bar; focusing a combo box moves the scroll bar so the
 * box stays in view.
 */
namespace mTimeSync_SP
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.IO;

	public class frmOptions : System.Windows.Forms.Form
	{
		/// <summary>
		/// Registry wrapper created in the constructor. Each method opens a key handle, treats a
		/// zero handle as "not opened", and closes the handle when done.
		/// </summary>
		EvveRix.Registry.Registry myRegistry;
		/// <summary>
		/// These in* fields hold the values as read in Load; saving does not update them.
		/// </summary>
		public int inRetries;
		public int inNoAutoSync;
		public int inSyncEvery;
		public int inAllowClose;
		public int inNoMinimize;
		public int inNoDial;
		public int inDisableAudio;
		public int inDoNotWake;
		public int inDoNotMoveDown;
		public const string myApp = "TimeSync2";
		public const string myAppName = "TimeSync";
		public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
		public const uint CSIDL_STARTUP = 0x0007;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.Panel panel1;
		internal System.Windows.Forms.ComboBox cmbSyncEvery;
		internal System.Windows.Forms.ComboBox cmbRetries;
		internal System.Windows.Forms.Label label10;
		internal System.Windows.Forms.Label Label4;
		internal System.Windows.Forms.Label label9;
		internal System.Windows.Forms.Label label11;
		internal System.Windows.Forms.Label label12;
		internal System.Windows.Forms.Label label13;
		internal System.Windows.Forms.ComboBox cmbStartSyncing;
		internal System.Windows.Forms.ComboBox cmbAllowClose;
		internal System.Windows.Forms.ComboBox cmbMinimize;
		internal System.Windows.Forms.ComboBox cmbDialIfNotConnected;
		internal System.Windows.Forms.Label label1;
		internal System.Windows.Forms.ComboBox cmbWakeDevice;
		internal System.Windows.Forms.Label label2;
		private System.Windows.Forms.MenuItem btnOK;
		private System.Windows.Forms.MenuItem btnCancel;
		private System.Windows.Forms.VScrollBar vScrollBar1;
		internal System.Windows.Forms.Label label3;
		internal System.Windows.Forms.ComboBox cmbMoveDown;
		internal System.Windows.Forms.ComboBox cmbDisableAudio;			
		[DllImport("coredll.dll", SetLastError=true)]
		public static extern int SHGetSpecialFolderPath(int hwndOwner,StringBuilder lpszPath,uint nFolder,int fCreate);
		public frmOptions()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();	
			myRegistry = new EvveRix.Registry.Registry();
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{ 
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.btnOK = new System.Windows.Forms.MenuItem();
			this.btnCancel = new System.Windows.Forms.MenuItem();
			this.panel1 = new System.Windows.Forms.Panel();
			this.cmbStartSyncing = new System.Windows.Forms.ComboBox();
			this.cmbSyncEvery = new System.Windows.Forms.ComboBox();
			this.cmbRetries = new System.Windows.Forms.ComboBox();
			this.cmbDialIfNotConnected = new System.Windows.Forms.ComboBox();
			this.cmbWakeDevice = new System.Windows.Forms.ComboBox();
			this.cmbDisableAudio = new System.Windows.Forms.ComboBox();
			this.cmbAllowClose = new System.Windows.Forms.ComboBox();
			this.cmbMinimize = new System.Windows.Forms.ComboBox();
			this.cmbMoveDown = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.label10 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.Label4 = new System.Windows.Forms.Label();
			this.label12 = new System.Windows.Forms.Label();
			this.label11 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.vScrollBar1 = new System.Windows.Forms.VScrollBar();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.btnOK);
			this.mainMenu1.MenuItems.Add(this.btnCancel);
			// 
			// btnOK
			// 
			this.btnOK.Text = "Done";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.cmbStartSyncing);
			this.panel1.Controls.Add(this.cmbSyncEvery);
			this.panel1.Controls.Add(this.cmbRetries);
			this.panel1.Controls.Add(this.cmbDialIfNotConnected);
			this.panel1.Controls.Add(this.cmbWakeDevice);
			this.panel1.Controls.Add(this.cmbDisableAudio);
			this.panel1.Controls.Add(this.cmbAllowClose);
			this.panel1.Controls.Add(this.cmbMinimize);
			this.panel1.Controls.Add(this.cmbMoveDown);
			this.panel1.Controls.Add(this.label1);
			this.panel1.Controls.Add(this.label10);
			this.panel1.Controls.Add(this.label2);
			this.panel1.Controls.Add(this.label3);
			this.panel1.Controls.Add(this.Label4);
			this.panel1.Controls.Add(this.label12);
			this.panel1.Controls.Add(this.label11);
			this.panel1.Controls.Add(this.label13);
			this.panel1.Controls.Add(this.label9);
			this.panel1.Size = new System.Drawing.Size(168, 408);
			// 
			// cmbStartSyncing
			// 
			this.cmbStartSyncing.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbStartSyncing.Items.Add("Yes");
			this.cmbStartSyncing.Items.Add("No");
			this.cmbStartSyncing.Location = new System.Drawing.Point(4, 22);
			this.cmbStartSyncing.Size = new System.Drawing.Size(160, 24);
			this.cmbStartSyncing.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbSyncEvery
			// 
			this.cmbSyncEvery.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbSyncEvery.Items.Add("15 mins");
			this.cmbSyncEvery.Items.Add("30 mins");
			this.cmbSyncEvery.Items.Add("45 mins");
			this.cmbSyncEvery.Items.Add("60 mins");
			this.cmbSyncEvery.Items.Add("90 mins");
			this.cmbSyncEvery.Items.Add("120 mins");
			this.cmbSyncEvery.Location = new System.Drawing.Point(4, 66);
			this.cmbSyncEvery.Size = new System.Drawing.Size(160, 24);
			this.cmbSyncEvery.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbRetries
			// 
			this.cmbRetries.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbRetries.Items.Add("0");
			this.cmbRetries.Items.Add("1");
			this.cmbRetries.Items.Add("2");
			this.cmbRetries.Items.Add("3");
			this.cmbRetries.Items.Add("4");
			this.cmbRetries.Items.Add("5");
			this.cmbRetries.Items.Add("6");
			this.cmbRetries.Items.Add("7");
			this.cmbRetries.Items.Add("8");
			this.cmbRetries.Items.Add("9");
			this.cmbRetries.Location = new System.Drawing.Point(4, 110);
			this.cmbRetries.Size = new System.Drawing.Size(160, 24);
			this.cmbRetries.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbDialIfNotConnected
			// 
			this.cmbDialIfNotConnected.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbDialIfNotConnected.Items.Add("Yes");
			this.cmbDialIfNotConnected.Items.Add("No");
			this.cmbDialIfNotConnected.Location = new System.Drawing.Point(4, 154);
			this.cmbDialIfNotConnected.Size = new System.Drawing.Size(160, 24);
			this.cmbDialIfNotConnected.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbWakeDevice
			// 
			this.cmbWakeDevice.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbWakeDevice.Items.Add("Yes");
			this.cmbWakeDevice.Items.Add("No");
			this.cmbWakeDevice.Location = new System.Drawing.Point(4, 198);
			this.cmbWakeDevice.Size = new System.Drawing.Size(160, 24);
			this.cmbWakeDevice.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbDisableAudio
			// 
			this.cmbDisableAudio.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbDisableAudio.Items.Add("Yes");
			this.cmbDisableAudio.Items.Add("No");
			this.cmbDisableAudio.Location = new System.Drawing.Point(4, 242);
			this.cmbDisableAudio.Size = new System.Drawing.Size(160, 24);
			this.cmbDisableAudio.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbAllowClose
			// 
			this.cmbAllowClose.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbAllowClose.Items.Add("Yes");
			this.cmbAllowClose.Items.Add("No");
			this.cmbAllowClose.Location = new System.Drawing.Point(4, 286);
			this.cmbAllowClose.Size = new System.Drawing.Size(160, 24);
			this.cmbAllowClose.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbMinimize
			// 
			this.cmbMinimize.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbMinimize.Items.Add("Yes");
			this.cmbMinimize.Items.Add("No");
			this.cmbMinimize.Location = new System.Drawing.Point(4, 330);
			this.cmbMinimize.Size = new System.Drawing.Size(160, 24);
			this.cmbMinimize.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// cmbMoveDown
			// 
			this.cmbMoveDown.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
			this.cmbMoveDown.Items.Add("Yes");
			this.cmbMoveDown.Items.Add("No");
			this.cmbMoveDown.Location = new System.Drawing.Point(4, 374);
			this.cmbMoveDown.Size = new System.Drawing.Size(160, 24);
			this.cmbMoveDown.GotFocus += new System.EventHandler(this.myControlXGotFocus);
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label1.Location = new System.Drawing.Point(4, 180);
			this.label1.Size = new System.Drawing.Size(152, 16);
			this.label1.Text = "Synchronize while sleeping:";
			// 
			// label10
			// 
			this.label10.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label10.Location = new System.Drawing.Point(4, 92);
			this.label10.Size = new System.Drawing.Size(72, 16);
			this.label10.Text = "Retries:";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label2.Location = new System.Drawing.Point(4, 224);
			this.label2.Size = new System.Drawing.Size(152, 16);
			this.label2.Text = "Disable audio notifications:";
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label3.Location = new System.Drawing.Point(4, 356);
			this.label3.Size = new System.Drawing.Size(152, 16);
			this.label3.Text = "Move server down on fail:";
			// 
			// Label4
			// 
			this.Label4.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.Label4.Location = new System.Drawing.Point(4, 48);
			this.Label4.Size = new System.Drawing.Size(72, 16);
			this.Label4.Text = "Sync Every:";
			// 
			// label12
			// 
			this.label12.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label12.Location = new System.Drawing.Point(4, 312);
			this.label12.Size = new System.Drawing.Size(152, 16);
			this.label12.Text = "Minimize on start-up:";
			// 
			// label11
			// 
			this.label11.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label11.Location = new System.Drawing.Point(4, 268);
			this.label11.Size = new System.Drawing.Size(152, 20);
			this.label11.Text = "Operating system can close:";
			// 
			// label13
			// 
			this.label13.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label13.Location = new System.Drawing.Point(4, 136);
			this.label13.Size = new System.Drawing.Size(152, 16);
			this.label13.Text = "Dial if not connected:";
			// 
			// label9
			// 
			this.label9.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Regular);
			this.label9.Location = new System.Drawing.Point(4, 4);
			this.label9.Size = new System.Drawing.Size(152, 16);
			this.label9.Text = "Automatically synchronize:";
			// 
			// vScrollBar1
			// 
			this.vScrollBar1.LargeChange = 182;
			this.vScrollBar1.Location = new System.Drawing.Point(168, 0);
			this.vScrollBar1.Maximum = 182;
			this.vScrollBar1.Size = new System.Drawing.Size(8, 182);
			this.vScrollBar1.ValueChanged += new System.EventHandler(this.vScrollBar1_ValueChanged);
			// 
			// frmOptions
			// 
			this.ClientSize = new System.Drawing.Size(176, 409);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.vScrollBar1);
			this.Font = new System.Drawing.Font("Nina", 10F, System.Drawing.FontStyle.Bold);
			this.Menu = this.mainMenu1;
			this.Text = "Options";
			this.Resize += new System.EventHandler(this.frmOptions_Resize);
			this.Load += new System.EventHandler(this.frmOptions_Load);

		}
		#endregion

		/// <summary>
		/// The visible area is about 180 pixels tall, and rows are 44 pixels apart (combos at Y 22,
		/// 66, 110 and so on). A control whose bottom, minus the scroll offset, is past 180 scrolls
		/// the view down one row. For example, cmbWakeDevice at Y 198 with height 24 gives 222 &gt;
		/// 180 at offset 0, so the value becomes 44. A control above Y 22 scrolls the view up one
		/// row. Both moves are clamped to the scroll bar's range.
		/// </summary>
		void myControlXGotFocus(object sender, EventArgs e)
		{
			Control tmpControl = (Control)sender;
			if (((tmpControl.Location.Y + tmpControl.Height) - vScrollBar1.Value) > 180)
			{
				vScrollBar1.Value = Math.Min(vScrollBar1.Value + 44, vScrollBar1.Maximum);
			}
			else if ((tmpControl.Location.Y - vScrollBar1.Value) < 22)
			{
				vScrollBar1.Value = Math.Max(vScrollBar1.Value - 44, vScrollBar1.Minimum);
			}
		}

		private void vScrollBar1_ValueChanged(object sender, System.EventArgs e)
		{
			// The panel moves up as the scroll value grows, so the offset is negated.
			panel1.Top=-vScrollBar1.Value;
		}		

		private void btnOK_Click(object sender, System.EventArgs e)
		{
			// The form is hidden rather than closed, so the controls keep their current text.
			myUpdateRegistry();
			this.Hide();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Hide();
		}

		/// <summary>
		/// Each DWORD is passed to the wrapper as a one-character string whose character code
		/// equals the value. For example, "30 mins" becomes the string holding char 30.
		/// </summary>
		private void myUpdateRegistry()
		{
			uint inKey=0;
			string tmpData = "";
			inKey = myRegistry.OpenKey("HKLM",stAppKey);
			
			if (inKey != 0)
			{
				if (cmbStartSyncing.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(0));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(1));
				}

                myRegistry.WriteString(inKey, "NoAutoSync", "REG_DWORD", tmpData);

                // An empty box skips the write and leaves the stored value unchanged. Removing the
                // last 5 characters drops " mins", so "120 mins" becomes "120" and then char 120.
                if (cmbSyncEvery.Text.Length > 0)
				{
					tmpData = cmbSyncEvery.Text.Substring(0,cmbSyncEvery.Text.Length-5);
					tmpData =Convert.ToString(Convert.ToChar(Convert.ToInt32(tmpData)));
					myRegistry.WriteString(inKey,"SyncEvery","REG_DWORD",tmpData);
				}

				if (cmbRetries.Text.Length > 0)
				{
					tmpData =Convert.ToString(Convert.ToChar(Convert.ToInt32(cmbRetries.Text)));
					myRegistry.WriteString(inKey,"Retries","REG_DWORD",tmpData);
				}


				if (cmbDialIfNotConnected.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(0));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(1));
				}

				myRegistry.WriteString(inKey,"NoDial","REG_DWORD",tmpData);

				if (cmbWakeDevice.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(0));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(1));
				}

				myRegistry.WriteString(inKey,"DoNotWake","REG_DWORD",tmpData);

				// DisableAudio and AllowClose use the opposite polarity from the other flags:
				// "Yes" writes 1.
				if (cmbDisableAudio.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(1));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(0));
				}

				myRegistry.WriteString(inKey,"DisableAudio","REG_DWORD",tmpData);

				if (cmbAllowClose.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(1));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(0));
				}

				myRegistry.WriteString(inKey,"AllowClose","REG_DWORD",tmpData);

				// The startup shortcut is updated at save time as well as recorded in the
				// registry.
				if (cmbMinimize.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(0));
					myEnableMinimize();
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(1));
					myDisableMinimize();
				}

				myRegistry.WriteString(inKey,"NoMinimize","REG_DWORD",tmpData);

				if (cmbMoveDown.Text == "Yes")
				{
					tmpData = Convert.ToString(Convert.ToChar(0));
				}
				else
				{
					tmpData =Convert.ToString(Convert.ToChar(1));
				}

				myRegistry.WriteString(inKey,"DoNotMoveDown","REG_DWORD",tmpData);
			}			
			myRegistry.CloseKey(inKey);	
			
			return;
		}

		/// <summary>
		/// Reads the shortcut's first line, drops its first two characters, appends " m", and
		/// prefixes the decimal of the new length minus one. For example, a 14-character line
		/// leaves 12 characters, then 14 with " m", giving prefix "13". Any failure, such as a
		/// missing file or a null line, is swallowed.
		/// </summary>
		private void myEnableMinimize()
		{
			try
			{
				string sLinkPath ="\\Storage\\Windows\\StartUp\\mTimeSync.lnk";    			
				StreamReader srTmp = new StreamReader(sLinkPath);
				string myData = srTmp.ReadLine();
				srTmp.Close();
				// The suffix is added only if missing, so repeated calls do not stack it.
				if (!myData.EndsWith("m"))
				{
					string sLink = myData.Substring(2) + " m";
					sLink =Convert.ToString(sLink.Length-1)+sLink;
					// The file is deleted and rewritten without a trailing newline.
					File.Delete(sLinkPath);
					StreamWriter swTmp = new StreamWriter(sLinkPath,false);
					swTmp.Write(sLink);
					swTmp.Close();
				}
			}
			catch
			{
				// Do nothing
			}
			return;
		}

		private void myDisableMinimize()
		{
			try
			{
				string sLinkPath ="\\Storage\\Windows\\StartUp\\mTimeSync.lnk";    			
				StreamReader srTmp = new StreamReader(sLinkPath);
				string myData = srTmp.ReadLine();
				srTmp.Close();
				if (myData.EndsWith("m"))
				{
					// Drops the two-character prefix and the trailing " m". For example, a
					// 16-character line gives 12 characters and the prefix "11".
					string sLink = myData.Substring(2, myData.Length - 4);
					sLink =Convert.ToString(sLink.Length-1)+sLink;
					File.Delete(sLinkPath);
					StreamWriter swTmp = new StreamWriter(sLinkPath,false);
					swTmp.Write(sLink);
					swTmp.Close();
				}
			}
			catch
			{
				// Do nothing
			}
			return;
		}

		/// <summary>
		/// Fills the combo boxes from the registry. If the key does not open, the boxes keep their
		/// designer state and the scroll range stays at 182.
		/// </summary>
		private void frmOptions_Load(object sender, System.EventArgs e)
		{
			uint inKey=0;			
			inKey = myRegistry.OpenKey("HKLM",stAppKey);

			if (inKey != 0)
			{
				inNoAutoSync = myRegistry.ReadDWord(inKey,"NoAutoSync");
				if (inNoAutoSync == 1)
				{
					cmbStartSyncing.Text="No";
				}
				else
				{
					cmbStartSyncing.Text="Yes";
				}

				inSyncEvery = myRegistry.ReadDWord(inKey,"SyncEvery");
				// A zero value counts as unset and shows "60 mins", which is one of the listed
				// items.
				if (inSyncEvery == 0)
				{
					inSyncEvery = 60;
				}
				cmbSyncEvery.Text=inSyncEvery.ToString() + " mins";

				inRetries = myRegistry.ReadDWord(inKey,"Retries");
				cmbRetries.Text=inRetries.ToString();

				inNoDial = myRegistry.ReadDWord(inKey,"NoDial");
				if (inNoDial == 1)
				{
					cmbDialIfNotConnected.Text = "No";
				}
				else
				{
					cmbDialIfNotConnected.Text = "Yes";
				}

				inDoNotWake = myRegistry.ReadDWord(inKey,"DoNotWake");
				if (inDoNotWake == 1)
				{
					cmbWakeDevice.Text = "No";
				}
				else
				{
					cmbWakeDevice.Text = "Yes";
				}

				inDisableAudio = myRegistry.ReadDWord(inKey,"DisableAudio");
				if (inDisableAudio == 1)
				{
					cmbDisableAudio.Text = "Yes";
				}
				else
				{
					cmbDisableAudio.Text = "No";
				}

				inAllowClose = myRegistry.ReadDWord(inKey,"AllowClose");
				if (inAllowClose == 1)
				{
					cmbAllowClose.Text = "Yes";
				}
				else
				{
					cmbAllowClose.Text = "No";
				}

				inNoMinimize = myRegistry.ReadDWord(inKey,"NoMinimize");
				if (inNoMinimize == 1)
				{
					cmbMinimize.Text = "No";
					// Loading also brings the startup shortcut into line with the stored setting.
					myDisableMinimize();
				}
				else
				{
					cmbMinimize.Text = "Yes";
					myEnableMinimize();
				}

				inDoNotMoveDown = myRegistry.ReadDWord(inKey,"DoNotMoveDown");
				if (inDoNotMoveDown == 1)
				{
					cmbMoveDown.Text = "No";
				}
				else
				{
					cmbMoveDown.Text = "Yes";
				}

				myRegistry.CloseKey(inKey);
				// The scroll range is widened to the full panel height (408 in the designer) so
				// every row can be reached.
				vScrollBar1.Maximum=panel1.Height;
			}
		}

		private void frmOptions_Resize(object sender, System.EventArgs e)
		{
			// Subtracting 12 leaves the 4-pixel left margin plus the 8-pixel-wide scroll bar.
			cmbAllowClose.Width=this.ClientRectangle.Width-12;
			cmbDialIfNotConnected.Width=this.ClientRectangle.Width-12;
			cmbDisableAudio.Width=this.ClientRectangle.Width-12;
			cmbMinimize.Width=this.ClientRectangle.Width-12;
			cmbMoveDown.Width=this.ClientRectangle.Width-12;
			cmbRetries.Width=this.ClientRectangle.Width-12;
			cmbStartSyncing.Width=this.ClientRectangle.Width-12;
			cmbSyncEvery.Width=this.ClientRectangle.Width-12;
			cmbWakeDevice.Width=this.ClientRectangle.Width-12;
		}
		
	}
	
}
