/*
 * Edits one numbered time-server entry stored under a registry key in HKLM: an address, a string
 * format and a port, each kept in a value whose name ends in the entry number. The constructor
 * takes that number, the Load handler reads the stored entry count and fills the boxes when the
 * number falls within it, and Done validates the boxes and writes them back, raising the count
 * when needed. Test connects by TCP to the typed host and port and shows the first bytes received,
 * with characters outside '!'..'z' blanked. Each handler that uses the registry opens the key,
 * acts only on a nonzero handle, and calls CloseKey afterwards either way.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace mTimeSync_SP
{
    // Server form
    public class frmServer : System.Windows.Forms.Form
    {
        #region " Windows Form Designer generated code "

        public const string myApp = "TimeSync2";
        public const string myAppName = "TimeSync";
        public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
        /// <summary>
        /// Entry number appended to every value name this form uses, so entry 2 reads and writes
        /// "TimeServer2", "TimeServerString2" and "TimeServerPort2".
        /// </summary>
        public int inServer;
        /// <summary>
        /// Stored entry count, set only by the Load handler when the key opens and otherwise left
        /// at 0; Done compares the entry number against it.
        /// </summary>
        public int inTimeServers;
        EvveRix.Registry.Registry myRegistry;

        public frmServer(int i)
        {
			// This call is required by the Windows Form Designer.
			InitializeComponent();
            myRegistry = new EvveRix.Registry.Registry();

            // Must be set here, before Load runs, because Load uses it to pick which values to
            // read.
            inServer = i;            
		}

		// Form overrides dispose to clean up the component list.
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		// NOTE: The following procedure is required by the Windows Form Designer
		// It can be modified using the Windows Form Designer.  
		// Do not modify it using the code editor.
        private System.Windows.Forms.MainMenu mainMenu1;
        internal TextBox txtServerPort;
        internal System.Windows.Forms.Label Label3;
        internal TextBox txtServerString;
        internal System.Windows.Forms.Label label2;
        internal TextBox txtServer;
        internal System.Windows.Forms.Label Label1;
        private MenuItem menuItem1;
        private MenuItem btnCancel;
        private MenuItem btnTest;
        private MenuItem btnOK;

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.btnOK = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.btnTest = new System.Windows.Forms.MenuItem();
            this.btnCancel = new System.Windows.Forms.MenuItem();
            this.txtServerPort = new System.Windows.Forms.TextBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.txtServerString = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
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
            this.menuItem1.MenuItems.Add(this.btnTest);
            this.menuItem1.MenuItems.Add(this.btnCancel);
            this.menuItem1.Text = "Tools";
            // 
            // btnTest
            // 
            this.btnTest.Text = "Test";
            this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // txtServerPort
            // 
            this.txtServerPort.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.txtServerPort.Location = new System.Drawing.Point(4, 110);
            this.txtServerPort.Size = new System.Drawing.Size(168, 23);
            this.txtServerPort.Text = "";
            // 
            // Label3
            // 
            this.Label3.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.Label3.Location = new System.Drawing.Point(4, 92);
            this.Label3.Size = new System.Drawing.Size(152, 16);
            this.Label3.Text = "Port:";
            // 
            // txtServerString
            // 
            this.txtServerString.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.txtServerString.Location = new System.Drawing.Point(4, 66);
            this.txtServerString.Size = new System.Drawing.Size(168, 23);
            this.txtServerString.Text = "";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.label2.Location = new System.Drawing.Point(4, 48);
            this.label2.Size = new System.Drawing.Size(152, 16);
            this.label2.Text = "String Format:";
            // 
            // txtServer
            // 
            this.txtServer.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.txtServer.Location = new System.Drawing.Point(4, 22);
            this.txtServer.Size = new System.Drawing.Size(168, 23);
            this.txtServer.Text = "";
            // 
            // Label1
            // 
            this.Label1.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.Label1.Location = new System.Drawing.Point(4, 4);
            this.Label1.Size = new System.Drawing.Size(152, 16);
            this.Label1.Text = "Server Address:";
            // 
            // frmServer
            // 
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.txtServerString);
            this.Controls.Add(this.txtServerPort);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.Label1);
            this.Menu = this.mainMenu1;
            this.Text = "Server";
            this.Resize += new System.EventHandler(this.frmServer_Resize);
            this.Load += new System.EventHandler(this.frmServer_Load);

        }

		#endregion

        // user clicked OK button
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Nothing is written unless all three boxes hold text and the port is a number.
            if (txtServer.Text.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Enter server name...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
            if (txtServerString.Text.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Enter server string...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
            // UInt16 parsing accepts only whole numbers from 0 to 65535, so the later
            // Convert.ToInt32 and Convert.ToChar calls cannot fail on this text.
            if (!UInt16.TryParse(txtServerPort.Text, out _))
            {
                System.Windows.Forms.MessageBox.Show("Enter server port...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
                
            uint hHandle;
            hHandle = myRegistry.OpenKey("HKLM", stAppKey);

            // A zero handle is treated as a failed open: nothing is written, yet the form still
            // closes below.
            if (hHandle != 0)
            {
                string valueData;

                // write server port
                valueData = Convert.ToString(Convert.ToChar(Convert.ToInt32(txtServerPort.Text)));
                // The port goes to a REG_DWORD value as a one-character string whose character
                // code is the number, so port 37 is passed as the single character U+0025. The
                // check above lets only a number from 0 to 65535 through.
                myRegistry.WriteString(hHandle, "TimeServerPort" + inServer.ToString(), "REG_DWORD", valueData);

                // write server address
                valueData = txtServer.Text;
                myRegistry.WriteString(hHandle, "TimeServer" + inServer.ToString(), "REG_SZ", valueData);

                // write server string
                valueData = txtServerString.Text;
                myRegistry.WriteString(hHandle, "TimeServerString" + inServer.ToString(), "REG_SZ", valueData);

                // update servers
                if (inServer > inTimeServers)
                {
                    myRegistry.WriteString(hHandle, "TimeServers", "REG_DWORD", Convert.ToString(Convert.ToChar(inServer)));
                }
            }

            // Called even when the handle is 0.
            myRegistry.CloseKey(hHandle);

            // Reached only after all three checks pass; a failed check returns and leaves the form
            // open with its text intact.
            this.Close();
        }

        // user clicked Cancel button
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        // form is loading - show registry data
        private void frmServer_Load(object sender, System.EventArgs e)
        {
            uint hHandle;
            hHandle = myRegistry.OpenKey("HKLM", stAppKey);

            if (hHandle != 0)
            {
                // With a stored count of 3, entries 1 to 3 are filled from the registry and entry
                // 4 gets blank boxes for a new server.
                inTimeServers = myRegistry.ReadDWord(hHandle, "TimeServers");
                if (inServer <= inTimeServers)
                {
                    string regDataString;

                    regDataString = myRegistry.ReadString(hHandle, "TimeServer" + inServer.ToString());
                    // An empty stored value leaves the box at its designer default, which is
                    // empty.
                    if (regDataString.Length > 0)
                    {
                        txtServer.Text = regDataString;
                    }

                    regDataString = myRegistry.ReadString(hHandle, "TimeServerString" + inServer.ToString());
                    if (regDataString.Length > 0)
                    {
                        txtServerString.Text = regDataString;                    
                    }

                    int regDataInt;
                    regDataInt = myRegistry.ReadDWord(hHandle, "TimeServerPort" + inServer.ToString());
                    // A stored port of 0 is treated as unset and the box stays empty.
                    if (regDataInt > 0)
                    {
                        txtServerPort.Text = Convert.ToString(regDataInt);
                    }
                }
                else
                {
                    // Clearing all three boxes and focusing the address box sets the form up for a
                    // new entry.
                    txtServer.Text = "";
                    txtServerString.Text = "";
                    txtServerPort.Text = "";
                    txtServer.Focus();
                }
            }          

            myRegistry.CloseKey(hHandle);
        }

        // Test - request from the selected server
        private void btnTest_Click(object sender, System.EventArgs e)
        {
            if (txtServer.Text.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Enter server name...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
            if (txtServerString.Text.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Enter server string...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
            if (!UInt16.TryParse(txtServerPort.Text, out _))
            {
                System.Windows.Forms.MessageBox.Show("Enter server port...", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                return;
            }
  
            // variables            
            string serverName;
            int serverPort;

            // server details
            serverName = txtServer.Text;
            // Cannot throw here, since the same text passed the UInt16 check above.
            serverPort = Convert.ToInt32(txtServerPort.Text);
            
            // get dial settings
            int NoDial = 0;
            uint hHandle;
            hHandle = myRegistry.OpenKey("HKLM", stAppKey);

            if (hHandle != 0)
            {
                // Any nonzero NoDial value skips the HTTP request below.
                NoDial = myRegistry.ReadDWord(hHandle, "NoDial");
            }
            myRegistry.CloseKey(hHandle);

            // test internet connection
            if (NoDial == 0)
            {
                HttpWebRequest http = (HttpWebRequest)System.Net.WebRequest.Create("http://www.evverix.co.uk");
                // HttpWebRequest.Timeout is in milliseconds, so this waits at most 10 ms. Any
                // failure is swallowed and the response is closed unread, so the test below runs
                // either way.
                http.Timeout = 10;
                try
                {
                    HttpWebResponse response = (HttpWebResponse)http.GetResponse();
                    response.Close();
                }
                catch
                {
                }
            }
            
            // connect to server
            TcpClient tcpClient = new TcpClient();
            // Fixed 64-byte buffer; a single Read call fills at most this much.
            Byte[] data = new Byte[64];
            bool boConnected = false;
            string responseData = "";

            try
            {
                tcpClient.Connect(serverName, serverPort);
                boConnected = true;
            }
            catch
            {
                boConnected = false;
                // On a failed connect the client is closed here and the false flag skips the read
                // block.
                tcpClient.Close();
                System.Windows.Forms.MessageBox.Show("Failed to connect: " + serverName, myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
            }

            // wait for stream
            if (boConnected == true)
            {
                try
                {
                    NetworkStream nsData = tcpClient.GetStream();
                	// The count Read returns is not used, so all 64 bytes are decoded below; bytes
                	// the server did not send stay zero.
                	nsData.Read(data, 0, 64);
                    // ASCII decoding turns bytes above 127 into '?', which lies inside the kept
                    // range and so survives the cleaning loop.
                    responseData = System.Text.Encoding.ASCII.GetString(data, 0, 64);
                    // The connection is closed right after the one read, so only the first chunk
                    // received is ever shown.
                    tcpClient.Close();
                    
                    // clean NTP string
                    string strChar = "";
                    int intLen = responseData.Length;
                    int intIndex = 0;
                    for (intIndex = 0; intIndex != intLen; intIndex++)
                    {
                        strChar = responseData.Substring(intIndex, 1);
                        // Ordinal comparison of one-character strings compares character codes, so
                        // only '!' (0x21) through 'z' (0x7A) are kept; spaces, control codes, zero
                        // bytes and '{', '|', '}', '~' are blanked.
                        if (string.CompareOrdinal(strChar, "!") < 0 || string.CompareOrdinal(strChar, "z") > 0)
                        {
                            // Replace swaps every occurrence of that character in the whole
                            // string, not just this position; the length stays 64, so the loop's
                            // indices stay valid.
                            responseData = responseData.Replace(responseData.Substring(intIndex, 1), " ");
                        }
                    }
                    // TrimEnd(null) strips trailing whitespace, so for a 28-byte reply the 36 zero
                    // bytes, already turned into spaces, are removed.
                    responseData = responseData.TrimEnd(null);
                    System.Windows.Forms.MessageBox.Show("NTP stream: '" + responseData + "'", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                }
                catch
                {
                    tcpClient.Close();
                    // Any exception from GetStream or the read ends up here; the client is closed
                    // again before the warning.
                    System.Windows.Forms.MessageBox.Show("Failed to read NTP stream.", myAppName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                }
            }
        }

        private void frmServer_Resize(object sender, System.EventArgs e)
        {
            // The text boxes sit 4 pixels from the left edge, so subtracting 8 leaves a matching
            // 4-pixel margin on the right.
            txtServer.Width = this.ClientRectangle.Width - 8;
            txtServerPort.Width = this.ClientRectangle.Width - 8;
            txtServerString.Width = this.ClientRectangle.Width - 8;
        }
    }
}
