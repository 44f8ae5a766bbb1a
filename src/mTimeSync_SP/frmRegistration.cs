/*
 * Registration screen with Done and Cancel as menu items and no input panel. Load copies the
 * stored Registration string into txtCode, and Done writes the trimmed text back. Both open the
 * key under stAppKey in HKLM, use it only when the handle is nonzero, and close it before
 * returning.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace mTimeSync_SP
{
    // Registration form: Done saves the code to the Registration value that frmMain checks when
    // it is next activated; Cancel leaves the stored code as it was.
    public class frmRegistration : System.Windows.Forms.Form
    {
        public const string myAppName = "TimeSync";
        public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
        EvveRix.Registry.Registry myRegistry;

        private System.Windows.Forms.MainMenu mainMenu1;
        private MenuItem btnOK;
        private MenuItem btnCancel;
        internal TextBox txtCode;
        internal System.Windows.Forms.Label Label1;

        public frmRegistration()
        {
            InitializeComponent();
            myRegistry = new EvveRix.Registry.Registry();
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.btnOK = new System.Windows.Forms.MenuItem();
            this.btnCancel = new System.Windows.Forms.MenuItem();
            this.txtCode = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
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
            // txtCode
            // 
            this.txtCode.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.txtCode.Location = new System.Drawing.Point(4, 22);
            this.txtCode.Size = new System.Drawing.Size(168, 23);
            this.txtCode.Text = "";
            // 
            // Label1
            // 
            this.Label1.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
            this.Label1.Location = new System.Drawing.Point(4, 4);
            this.Label1.Size = new System.Drawing.Size(152, 16);
            this.Label1.Text = "Registration Code:";
            // 
            // frmRegistration
            // 
            this.Controls.Add(this.txtCode);
            this.Controls.Add(this.Label1);
            this.Menu = this.mainMenu1;
            this.Text = "Registration";
            this.Load += new System.EventHandler(this.frmRegistration_Load);
        }

        // user clicked Done
        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // The key is opened again for each save rather than kept from Load, so the handle
            // lives only for this click.
            uint hHandle = myRegistry.OpenKey("HKLM", stAppKey);
            if (hHandle != 0)
            {
                // Trim means " ABC " is saved as "ABC", and it is written as a REG_SZ string.
                myRegistry.WriteString(hHandle, "Registration", "REG_SZ", txtCode.Text.Trim());
            }
            myRegistry.CloseKey(hHandle);
            this.Close();
        }

        // user clicked Cancel
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        // form is loading - show the stored code
        private void frmRegistration_Load(object sender, System.EventArgs e)
        {
            uint hHandle = myRegistry.OpenKey("HKLM", stAppKey);
            if (hHandle != 0)
            {
                // When the key is missing, the text box keeps its empty initial text.
                txtCode.Text = myRegistry.ReadString(hHandle, "Registration");
            }
            myRegistry.CloseKey(hHandle);
        }
    }
}
