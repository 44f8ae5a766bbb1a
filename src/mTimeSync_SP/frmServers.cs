/*
 * Shows and edits the list of time servers kept under the HKLM application key. Servers are stored
 * as numbered values TimeServer1..N, with matching TimeServerString and TimeServerPort entries,
 * and the count in TimeServers. Each handler opens the key, reads or rewrites the numbered values,
 * closes the key, and rebuilds the list from the registry, so list index i maps to server number i
 * + 1. Adding and editing hand a 1-based number to frmServer. Deleting shifts later entries down,
 * Up and Down swap neighbours, Test connects to a server and shows what it sends, and a checkable
 * menu item stores the DoNotMoveDown flag.
 */
namespace mTimeSync_SP
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
  using System.Net;
  using System.Net.Sockets;
  using EvveRix.Registry;

	public class frmServers : System.Windows.Forms.Form
	{
    public const string myApp = "TimeSync2";
    public const string myAppName = "TimeSync";
    /// <summary>
    /// Subkey under HKLM that holds every setting this form reads and writes.
    /// </summary>
    public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";

    /// <summary>
    /// NoDial value read during a test; 0 means an HTTP request is made before connecting.
    /// </summary>
    public int inNoDial;

    /// <summary>
    /// Cached TimeServers count. It is reloaded on activation and adjusted by Delete, Up and Down.
    /// </summary>
    public int inTimeServers = 0;
    /// <summary>
    /// 1 when the "Move down on fail" item is unchecked, 0 when it is checked.
    /// </summary>
    public int inDoNotMoveDown;

    private EvveRix.Registry.Registry myRegistry;

    private System.Windows.Forms.MenuItem btnOK;
    private System.Windows.Forms.MainMenu mainMenu1;
    private System.Windows.Forms.ListView myListView;
    private System.Windows.Forms.ColumnHeader columnHeader1;
    private System.Windows.Forms.MenuItem menuItem1;
    private System.Windows.Forms.MenuItem menuItem6;
    private System.Windows.Forms.MenuItem btnAdd;
    private System.Windows.Forms.MenuItem btnDelete;
    private System.Windows.Forms.MenuItem menuItem2;
    private System.Windows.Forms.MenuItem btnEdit;
    private System.Windows.Forms.MenuItem btnTest;
    private System.Windows.Forms.MenuItem btnUp;
    private System.Windows.Forms.MenuItem btnDown;
    private System.Windows.Forms.MenuItem mnuMoveDown;

		public frmServers()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

      // One wrapper instance serves all handlers; it keeps no key handle between calls.
      myRegistry = new EvveRix.Registry.Registry();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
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
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.btnAdd = new System.Windows.Forms.MenuItem();
      this.btnDelete = new System.Windows.Forms.MenuItem();
      this.btnEdit = new System.Windows.Forms.MenuItem();
      this.btnTest = new System.Windows.Forms.MenuItem();
      this.menuItem6 = new System.Windows.Forms.MenuItem();
      this.btnUp = new System.Windows.Forms.MenuItem();
      this.btnDown = new System.Windows.Forms.MenuItem();
      this.menuItem2 = new System.Windows.Forms.MenuItem();
      this.mnuMoveDown = new System.Windows.Forms.MenuItem();
      this.myListView = new System.Windows.Forms.ListView();
      this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
      // 
      // mainMenu1
      // 
      this.mainMenu1.MenuItems.Add(this.btnOK);
      this.mainMenu1.MenuItems.Add(this.menuItem1);
      // 
      // btnOK
      // 
      this.btnOK.Text = "Done";
      this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
      // 
      // menuItem1
      // 
      this.menuItem1.MenuItems.Add(this.btnAdd);
      this.menuItem1.MenuItems.Add(this.btnDelete);
      this.menuItem1.MenuItems.Add(this.btnEdit);
      this.menuItem1.MenuItems.Add(this.btnTest);
      this.menuItem1.MenuItems.Add(this.menuItem6);
      this.menuItem1.MenuItems.Add(this.btnUp);
      this.menuItem1.MenuItems.Add(this.btnDown);
      this.menuItem1.MenuItems.Add(this.menuItem2);
      this.menuItem1.MenuItems.Add(this.mnuMoveDown);
      this.menuItem1.Text = "Tools";
      // 
      // btnAdd
      // 
      this.btnAdd.Text = "Add";
      this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
      // 
      // btnDelete
      // 
      this.btnDelete.Text = "Delete";
      this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
      // 
      // btnEdit
      // 
      this.btnEdit.Text = "Edit";
      this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
      // 
      // btnTest
      // 
      this.btnTest.Text = "Test";
      this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
      // 
      // menuItem6
      // 
      this.menuItem6.Text = "-";
      // 
      // btnUp
      // 
      this.btnUp.Text = "Up";
      this.btnUp.Click += new System.EventHandler(this.btnUp_Click);
      // 
      // btnDown
      // 
      this.btnDown.Text = "Down";
      this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
      // 
      // menuItem2
      // 
      this.menuItem2.Text = "-";
      // 
      // mnuMoveDown
      // 
      this.mnuMoveDown.Checked = true;
      this.mnuMoveDown.Text = "Move down on fail";
      this.mnuMoveDown.Click += new System.EventHandler(this.mnuMoveDown_Click);
      // 
      // myListView
      // 
      this.myListView.Columns.Add(this.columnHeader1);
      this.myListView.Location = new System.Drawing.Point(-1, -1);
      this.myListView.Size = new System.Drawing.Size(184, 192);
      this.myListView.View = System.Windows.Forms.View.List;
      this.myListView.SelectedIndexChanged += new System.EventHandler(this.myListView_SelectedIndexChanged);
      this.myListView.ItemActivate += new System.EventHandler(this.myListView_ItemActivate);
      // 
      // columnHeader1
      // 
      this.columnHeader1.Text = "ColumnHeader";
      this.columnHeader1.Width = 160;
      // 
      // frmServers
      // 
      this.Controls.Add(this.myListView);
      this.Menu = this.mainMenu1;
      this.Text = "Servers";
      this.Load += new System.EventHandler(this.frmServers_Load);
      this.Resize += new System.EventHandler(this.frmServers_Resize);
      this.Activated += new System.EventHandler(this.frmServers_Activated);
    }
    #endregion

    private void btnOK_Click(object sender, System.EventArgs e)
    {
      // Hiding rather than closing keeps this instance and its cached fields for the next time it
      // is shown.
      this.Hide();
    }

    private void frmServers_Load(object sender, System.EventArgs e)
    {
      uint hKey = 0;
      hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);

      if (hKey != 0)
      {
        // Only a stored 1 unchecks the item. A missing value reads as 0 and leaves it checked.
        inDoNotMoveDown = myRegistry.ReadDWord(hKey, "DoNotMoveDown");

        if(inDoNotMoveDown == 1)
        {
          mnuMoveDown.Checked = false;
        }
        else
        {
          mnuMoveDown.Checked = true;
        }

        myRegistry.CloseKey(hKey);
      }
    }

    private void frmServers_Activated(object sender, System.EventArgs e)
    {
      // Get Time Servers
      uint hKey = 0;
      hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);

      if (hKey != 0)
      {
        inTimeServers = myRegistry.ReadDWord(hKey, "TimeServers");

        // This runs on every activation, so the list picks up registry changes made while another
        // form was in front. Clear also removes the column header.
        myListView.Clear();
        if (inTimeServers > 0)
        {
          for (int i = 1; i <= inTimeServers; i++)
          {
            string stTimeServer = myRegistry.ReadString(hKey,"TimeServer" + i.ToString());

            ListViewItem lviTempItem = new ListViewItem(stTimeServer);
            myListView.Items.Add(lviTempItem);
          }
          // Selecting the first entry raises SelectedIndexChanged, which enables the Tools
          // commands.
          myListView.Items[0].Selected = true;
          myListView.Items[0].Focused = true;
        }

        myRegistry.CloseKey(hKey);
      }
    }

    private void mnuMoveDown_Click(object sender, System.EventArgs e)
    {
      uint hKey;
      string stValue;

      if(mnuMoveDown.Checked == false)
      {
        mnuMoveDown.Checked = true;
        inDoNotMoveDown = 0;

        hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);
        if (hKey != 0)
        {
          // The flag is stored as a one-character string whose character code is 0 or 1.
          // WriteString writes it as two bytes, and ReadDWord reads them back as that number.
          stValue = Convert.ToString(Convert.ToChar(inDoNotMoveDown));
          myRegistry.WriteString(hKey,"DoNotMoveDown","REG_DWORD",stValue);
        }
        myRegistry.CloseKey(hKey);
      }
      else
      {
        mnuMoveDown.Checked = false;
        inDoNotMoveDown = 1;

        hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);
        if (hKey != 0)
        {
          stValue = Convert.ToString(Convert.ToChar(inDoNotMoveDown));
          myRegistry.WriteString(hKey, "DoNotMoveDown", "REG_DWORD", stValue);
        }
        myRegistry.CloseKey(hKey);
      }
    }

    private void myListView_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      // Enables the commands on any selection change. Delete, Edit, Test, Up and Down each still
      // return early when no item has focus.
      btnDelete.Enabled = true;
      btnEdit.Enabled = true;
      btnTest.Enabled = true;
      btnUp.Enabled = true;
      btnDown.Enabled = true;
    }

    private void btnAdd_Click(object sender, System.EventArgs e)
    {
      // A new entry takes the next number after the cached count, which is only as current as the
      // last activation or change made here.
      int inServerNo = inTimeServers + 1;

      Form fServer = new frmServer(inServerNo);
      fServer.Show();
    }

    private void btnDelete_Click(object sender, System.EventArgs e)
    {
      if (myListView.FocusedItem == null)
        return;
      // Registry numbers are 1-based, while list indexes start at 0.
      int inServerNo = myListView.FocusedItem.Index + 1;

      // Ask user to confirm first!
      string stMsg = "Delete '" + myListView.FocusedItem.Text + "'?";
      DialogResult dlgResult = MessageBox.Show(stMsg,
        myAppName,
        MessageBoxButtons.YesNo,
        MessageBoxIcon.Question,
        MessageBoxDefaultButton.Button1);

      if (dlgResult == DialogResult.Yes)
      {
        // Open the Registry
        uint hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);

        // Do the actual Deletion
        if (inServerNo == inTimeServers)
        {
          // This is the last one, so just wipe it
          myRegistry.WriteString(hKey, "TimeServer" + Convert.ToString(inServerNo), "REG_SZ", "");
          myRegistry.WriteString(hKey, "TimeServerString" + Convert.ToString(inServerNo), "REG_SZ", "");
          myRegistry.WriteString(hKey, "TimeServerPort" + Convert.ToString(inServerNo), "REG_DWORD", "");
        }
        else
        {
          // Moves each later entry down one slot, then blanks the slot it came from. Example with
          // 3 servers and number 1 deleted: i = 1 copies 2 into 1 and blanks 2; i = 2 copies 3
          // into 2 and blanks 3. Slots 1 and 2 then hold the old 2 and 3.
          for (int i = inServerNo; i <= inTimeServers - 1; i++)
          {
            myRegistry.WriteString(hKey,
              "TimeServer" + i.ToString(),
              "REG_SZ",
              myRegistry.ReadString(hKey,"TimeServer" + Convert.ToString(i + 1))
              );
            myRegistry.WriteString(hKey,
              "TimeServerString" + i.ToString(),
              "REG_SZ",
              myRegistry.ReadString(hKey,"TimeServerString" + Convert.ToString(i + 1))
              );
            // The port is read as a number and converted back to the one-character form that
            // WriteString takes for REG_DWORD.
            myRegistry.WriteString(hKey,
              "TimeServerPort" + i.ToString(),
              "REG_DWORD",
              Convert.ToString(Convert.ToChar(myRegistry.ReadDWord(hKey,"TimeServerPort" + Convert.ToString(i + 1))))
              );

            // After moving previous version, delete old version
            myRegistry.WriteString(hKey,
              "TimeServer" + Convert.ToString(i + 1),
              "REG_SZ",
              ""
              );
            myRegistry.WriteString(hKey,
              "TimeServerString" + Convert.ToString(i + 1),
              "REG_SZ",
              ""
              );
            myRegistry.WriteString(hKey,
              "TimeServerPort" + Convert.ToString(i + 1),
              "REG_DWORD",
              ""
              );
          }
        }

        // Decrement No of Time Servers
        inTimeServers--;
        if (hKey != 0)
        {
          // The reduced count is stored in the same one-character form as the other DWORD values.
          string stValue = Convert.ToString(Convert.ToChar(inTimeServers));
          myRegistry.WriteString(hKey, "TimeServers", "REG_DWORD", stValue);
        }

        // Update List View
        myListView.Clear();
        // Rebuilds the list from the registry so it matches the shifted numbering. With no servers
        // left, nothing is selected.
        if (inTimeServers > 0)
        {
          for (int i = 1; i <= inTimeServers; i++)
          {
            string stTimeServer = myRegistry.ReadString(hKey,"TimeServer" + i.ToString());

            ListViewItem lviTempItem = new ListViewItem(stTimeServer);
            myListView.Items.Add(lviTempItem);
          }
          myListView.Items[0].Selected = true;
          myListView.Items[0].Focused = true;
        }

        // Close the Registry
        myRegistry.CloseKey(hKey);
      }
    }

    private void btnEdit_Click(object sender, System.EventArgs e)
    {
      if (myListView.FocusedItem == null)
        return;
      int inServerNo = myListView.FocusedItem.Index + 1;

      Form fServer = new frmServer(inServerNo);
      fServer.Show();
    }

    private void btnTest_Click(object sender, System.EventArgs e)
    {
      if (myListView.FocusedItem == null)
        return;
      int inServerNo = myListView.FocusedItem.Index + 1;
      string stTimeServer = "";
      int inPort = 0;

      uint hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);
      if (hKey != 0)
      {
        // Missing values read as an empty host and port 0.
        inNoDial = myRegistry.ReadDWord(hKey, "NoDial");
        stTimeServer = myRegistry.ReadString(hKey,"TimeServer" + Convert.ToString(inServerNo));
        inPort = myRegistry.ReadDWord(hKey,"TimeServerPort" + Convert.ToString(inServerNo));
      }

      myRegistry.CloseKey(hKey);

      if(inNoDial == 0)
      {

      HttpWebRequest req = (HttpWebRequest) WebRequest.Create(
            "http://www.evverix.example");
      // Timeout is in milliseconds. Any failure of this request is swallowed and does not affect
      // the connection test that follows.
      req.Timeout = 10;
      try
      {
        HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
        resp.Close();
      }
      catch
      {
      }
      }

      TcpClient tcpTime = new TcpClient();
      Byte[] inBuffer = new Byte[64];
      bool boConnected = false;

      string stReturnString = "";

      try
      {
        // A failed connect closes the client and reports the host; boConnected then skips the
        // read.
        tcpTime.Connect(stTimeServer, inPort);
        boConnected = true;
      }
      catch
      {
        boConnected = false;
        tcpTime.Close();

        MessageBox.Show("Failed to connect: " + stTimeServer,
          myAppName,
          MessageBoxButtons.OK,
          MessageBoxIcon.Exclamation,
          MessageBoxDefaultButton.Button1);
      }

      if(boConnected == true)
      {
        // Read value
        try
        {
          NetworkStream NTPStream = tcpTime.GetStream();
          // A single Read of up to 64 bytes. Bytes it does not fill stay 0 and are decoded too,
          // then become spaces below.
          NTPStream.Read(inBuffer, 0, 64);

          stReturnString = System.Text.Encoding.ASCII.GetString(inBuffer, 0, 64);

          tcpTime.Close();

          // Remove Control Chars
          string stChar = "";
          int inLength = stReturnString.Length;
          // Every character outside '!' to 'z' becomes a space. Replace swaps every copy of that
          // character, not just the one at i, but the length is unchanged, so the index stays
          // valid. Example: "12:00" followed by CR, LF and zero bytes becomes "12:00" plus spaces,
          // which TrimEnd removes.
          for (int i = 0; i != inLength; i++)
          {
            stChar = stReturnString.Substring(i, 1);
            if (string.CompareOrdinal(stChar, "!") < 0 || string.CompareOrdinal(stChar, "z") > 0)
            {
              // Remove Character
              stReturnString = stReturnString.Replace (stReturnString.Substring (i, 1), " ");
            }
          }

          // Remove Trailing spaces!
          stReturnString = stReturnString.TrimEnd( );

          // Display some debugging information
          MessageBox.Show("NTP stream: '" + stReturnString + "'",
            myAppName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Information,
            MessageBoxDefaultButton.Button1);
        }
        catch
        {
          tcpTime.Close();
          MessageBox.Show("Failed to read NTP stream.",
            myAppName,
            MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation,
            MessageBoxDefaultButton.Button1);
        }
      }
    }
    private void btnUp_Click(object sender, System.EventArgs e)
    {
      if (myListView.FocusedItem == null)
        return;
      // Move the selected server up
      if (myListView.FocusedItem.Index > 0)
      {
        // Runs only below the top entry. inServerNo1 is the selected entry's number and
        // inServerNo2 the one above it. All three values of both are read first, then written
        // crossed over. For example, selecting index 2 swaps servers 3 and 2.
        uint hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);
        int inServerNo1 = 0;
        int inServerNo2 = 0;

        if (hKey != 0)
        {
          inServerNo1 = myListView.FocusedItem.Index + 1;

          // inServerNo1
          string stTimeServer1 = myRegistry.ReadString(hKey,"TimeServer" + inServerNo1.ToString());
          string stTimeServerString1 = myRegistry.ReadString(hKey,"TimeServerString" + inServerNo1.ToString());
          int inTimeServerPort1 = myRegistry.ReadDWord(hKey,"TimeServerPort" + inServerNo1.ToString());

          // inServerNo2
          inServerNo2 = myListView.FocusedItem.Index;

          string stTimeServer2 = myRegistry.ReadString(hKey,"TimeServer" + inServerNo2.ToString());
          string stTimeServerString2 = myRegistry.ReadString(hKey,"TimeServerString" + inServerNo2.ToString());
          int inTimeServerPort2 = myRegistry.ReadDWord(hKey,"TimeServerPort" + inServerNo2.ToString());

          // Write out records!
          // inServerNo1
          myRegistry.WriteString(hKey,"TimeServerPort" + inServerNo2.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(inTimeServerPort1)));
          myRegistry.WriteString(hKey,"TimeServer" + inServerNo2.ToString(),"REG_SZ",stTimeServer1);
          myRegistry.WriteString(hKey,"TimeServerString" + inServerNo2.ToString(),"REG_SZ",stTimeServerString1);

          // inServerNo2
          myRegistry.WriteString(hKey,"TimeServerPort" + inServerNo1.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(inTimeServerPort2)));
          myRegistry.WriteString(hKey,"TimeServer" + inServerNo1.ToString(),"REG_SZ",stTimeServer2);
          myRegistry.WriteString(hKey,"TimeServerString" + inServerNo1.ToString(),"REG_SZ",stTimeServerString2);

          // Rereads the count before rebuilding the list from the swapped values.
          inTimeServers = myRegistry.ReadDWord(hKey,"TimeServers");
          // Update List View
          myListView.Clear();
          if (inTimeServers > 0)
          {
            for (int i = 1; i <= inTimeServers; i++)
            {
              string stTimeServer = myRegistry.ReadString(hKey,"TimeServer" + i.ToString());
              ListViewItem lviTempItem = new ListViewItem(stTimeServer);
              myListView.Items.Add(lviTempItem);
            }
          }
          myRegistry.CloseKey(hKey);
        }

        // Reselect the Item we have just moved!
        myListView.Items[inServerNo2 - 1].Selected = true;
        // The moved entry now sits at index inServerNo2 - 1 (index 1 in the example). Focus
        // follows it, so the next Up, Down or Edit acts on that entry.
        myListView.Items[inServerNo2 - 1].Focused = true;
      }
    }

    private void btnDown_Click(object sender, System.EventArgs e)
    {
      if (myListView.FocusedItem == null)
        return;
      // Move the selected server down
      if (myListView.FocusedItem.Index + 1 < myListView.Items.Count)
      {
        // Runs only when an entry exists below the selection. inServerNo2 is the number of the
        // entry below, so selecting index 0 swaps servers 1 and 2.
        uint hKey = myRegistry.OpenKey("HKLM", frmServers.stAppKey);
        int inServerNo1 = 0;
        int inServerNo2 = 0;

        if (hKey != 0)
        {
          inServerNo1 = myListView.FocusedItem.Index + 1;

          // inServerNo1
          string stTimeServer1 = myRegistry.ReadString(hKey,"TimeServer" + inServerNo1.ToString());
          string stTimeServerString1 = myRegistry.ReadString(hKey,"TimeServerString" + inServerNo1.ToString());
          int inTimeServerPort1 = myRegistry.ReadDWord(hKey,"TimeServerPort" + inServerNo1.ToString());

          // inServerNo2
          inServerNo2 = myListView.FocusedItem.Index + 2;

          string stTimeServer2 = myRegistry.ReadString(hKey,"TimeServer" + inServerNo2.ToString());
          string stTimeServerString2 = myRegistry.ReadString(hKey,"TimeServerString" + inServerNo2.ToString());
          int inTimeServerPort2 = myRegistry.ReadDWord(hKey,"TimeServerPort" + inServerNo2.ToString());

          // Write out records!
          // inServerNo1
          myRegistry.WriteString(hKey,"TimeServerPort" + inServerNo2.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(inTimeServerPort1)));
          myRegistry.WriteString(hKey,"TimeServer" + inServerNo2.ToString(),"REG_SZ",stTimeServer1);
          myRegistry.WriteString(hKey,"TimeServerString" + inServerNo2.ToString(),"REG_SZ",stTimeServerString1);

          // inServerNo2
          myRegistry.WriteString(hKey,"TimeServerPort" + inServerNo1.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(inTimeServerPort2)));
          myRegistry.WriteString(hKey,"TimeServer" + inServerNo1.ToString(),"REG_SZ",stTimeServer2);
          myRegistry.WriteString(hKey,"TimeServerString" + inServerNo1.ToString(),"REG_SZ",stTimeServerString2);

          inTimeServers = myRegistry.ReadDWord(hKey,"TimeServers");
          // Update List View
          myListView.Clear();
          if (inTimeServers > 0)
          {
            for (int i = 1; i <= inTimeServers; i++)
            {
              string stTimeServer = myRegistry.ReadString(hKey,"TimeServer" + i.ToString());
              ListViewItem lviTempItem = new ListViewItem(stTimeServer);
              myListView.Items.Add(lviTempItem);
            }
          }
          myRegistry.CloseKey(hKey);
        }

        // Reselect the Item we have just moved!
        myListView.Items[inServerNo2 - 1].Selected = true;
        // Refocuses the moved entry at its new index, one below where it was.
        myListView.Items[inServerNo2 - 1].Focused = true;
      }
    }

    private void myListView_ItemActivate(object sender, System.EventArgs e)
    {
      // Activating an item opens that server's entry, the same as Edit.
      int inServerNo = myListView.FocusedItem.Index + 1;
      Form fServer = new frmServer(inServerNo);
      fServer.Show();
    }

    private void frmServers_Resize(object sender, System.EventArgs e)
    {
      // Keeps the list filling the whole client area.
      myListView.Size = new System.Drawing.Size(ClientRectangle.Width, ClientRectangle.Height);
    }
	}
}
