/*
 * Keeps the Windows CE device clock set from text-based time servers listed in the registry, and
 * registers itself to run again when the next sync is due. Main starts the form with its
 * command-line switches. The Load handler then seeds default servers on first run, applies the
 * menu flags and calls the Activated handler, which runs the licence and trial check and works out
 * the schedule. A one-second timer or the menu calls mySyncThread, which runs myTimeSync on a
 * worker thread. That thread tries each server with retries, parses the reply with a per-server
 * format string and sets the system time. The worker and the UI share boThreadRunning, boStopSync,
 * the two schedule dates and the Message field, which must be set just before each Invoke that
 * displays it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using EvveRix.Registry;
using EvveRix.Registration;
using EvveRix.Sound;

namespace mTimeSync_SP
{
   /// <summary>
   /// Main time synchronization form.
   /// </summary>
   public class frmMain : System.Windows.Forms.Form
   {
      // The process creation function. 
      [DllImport("CoreDll.DLL", SetLastError=true)]
      private static extern int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir, byte[] si, ProcessInfo pi);
      [DllImport("CoreDll.dll")]
      private static extern int GetLastError();
      /// <summary>
      /// The CreateProcess wrapper below passes the new process handle to this to wait for the
      /// process to end.
      /// </summary>
      [DllImport("CoreDll.dll")]
      private static extern int WaitForSingleObject(IntPtr Handle, int Wait);

      // Used to find the application window
      [DllImport("coredll.dll")]        
      public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

      // Used to show the application window
      [DllImport("CoreDll")]                
      public static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);

      // Used to actually set focus onto the application
      [DllImport("coredll.dll")]        
      internal static extern int SetForegroundWindow(IntPtr hWnd); 

      // Used to set the local system time 
      [DllImport("coredll.dll")]
      public static extern uint SetLocalTime(ref SystemTime lpSystemTime);

      // Used to set the system time 
      [DllImport("coredll.dll")]
      public static extern uint SetSystemTime(ref SystemTime lpSystemTime);
      
      // Used to get the installation path
      [DllImport("coredll.dll", SetLastError=true)]
      public static extern int SHGetSpecialFolderPath(
            int hwndOwner, 
            System.Text.StringBuilder lpszPath, 
            uint nFolder, 
            int fCreate);

      /// <summary>
      /// Registers the program at the given path to be started at the given local time; mySetWakeUp
      /// fills the SystemTime from a DateTime.
      /// </summary>
      [DllImport("coredll", SetLastError=true)]
      private static extern bool CeRunAppAtTime(string pwszAppName, ref SystemTime lpSystemTime);

      /// <summary>
      /// The same native entry point, declared with the time as a byte array so that null can be
      /// passed; the exit paths pass null to clear the run scheduled for stAppPath.
      /// </summary>
      [DllImport("coredll", EntryPoint="CeRunAppAtTime", SetLastError=true)]
      private static extern bool CeRunAppAtTimeCancel(string pwszAppName, byte[] lpTime);

      /// <summary>
      /// Field order and ushort widths follow the native SYSTEMTIME layout, which the time
      /// functions read field by field, so the order must not change.
      /// </summary>
      public struct SystemTime
      {
         public ushort wYear;
         public ushort wMonth;
         public ushort wDayOfWeek;
         public ushort wDay;
         public ushort wHour;
         public ushort wMinute;
         public ushort wSecond;
         public ushort wMilliseconds;
      }

      // Defines the process info container structure. 
      public class ProcessInfo
      {
         /// <summary>
         /// The native CreateProcess fills these handles and ids; the wrapper then waits on
         /// hProcess.
         /// </summary>
         public IntPtr hProcess;
         public IntPtr hThread;
         public int ProcessId;
         public int ThreadId;
      }

      // Applicaton name
      public const string myApp = "TimeSync2";
      /// <summary>
      /// Must equal the form's Text, because Main and the minimize code find the running window by
      /// this title.
      /// </summary>
      public const string myAppName = "TimeSync";

      // Application registry key strings
      public const string stAppKey = "\\Software\\EvveRix.co.uk\\mTimeSync";
      /// <summary>
      /// Key whose Default value holds the hashed install date used for the trial count; Activated
      /// creates it when it is missing.
      /// </summary>
      public const string stRegKey = "\\CLSID\\{A8B219A0-8C93-4a42-9F59-841C8A687EAE}\\InprocServer32";

      // Show window API
      public const int SW_MINIMIZE = 6;

      // Create file constants
      public const uint CSIDL_PROGRAMS      =2;  
      public const uint CSIDL_PERSONAL      =5;  
      public const uint CSIDL_FAVOURITES    =6;  
      public const uint CSIDL_STARTUP       =7;  
      public const uint CSIDL_RECENT        =8;  
      public const uint CSIDL_STARTMENU     =11;
      public const uint CSIDL_DESKTOPDIRECTORY=16;
      public const uint CSIDL_FONTS         =20; 
      public const uint CSIDL_APPLICATIONDATA=26;
      public const uint CSIDL_WINDOWS       =36;
      public const uint CSIDL_PROGRAMFILES  =38;

      // Configuration
      public string stAppPath = null;
      public string stAppDir = null;
      public string stLogFilePath = null;
      /// <summary>
      /// Load writes its minimize progress lines to this only when it is not null.
      /// </summary>
      public StreamWriter swLogFile = null;

      // Registry and registration objects
      Registry myRegistry;
      Registration myRegistration;

      // Global vars
      public int inRetries = 0;
      /// <summary>
      /// These settings are loaded from the registry by Load and Activated. Load treats a flag as
      /// on only when it equals 1, while Activated's Convert.ToBoolean treats any non-zero value as
      /// on.
      /// </summary>
      public int inNoAutoSync = 0;
      public int inSyncEvery = 0;
      public int inAllowClose = 0;
      public int inNoMinimize = 0;
      public int inNoDial = 0;
      public int inDisableAudio = 0;
      public int inDoNotWake = 0;
      /// <summary>
      /// Number of stored server slots; myTimeSync tries slots 1 to this count and
      /// myMoveServerToEnd rotates entries within it.
      /// </summary>
      public int inTimeServers = 0;
      public int inDoNotMoveDown = 0;
      /// <summary>
      /// Attempt counter for the current server, reset for each server and advanced at the end of
      /// each attempt in myTimeSync.
      /// </summary>
      public int inRetry = 0;
      /// <summary>
      /// Time of the latest connect attempt or successful set. It is the base for each new schedule
      /// and lets Timer_Tick detect a clock that was set backwards.
      /// </summary>
      public DateTime daLastAttemptedSync;
      /// <summary>
      /// Starts at DateTime.MinValue, so the first Activated call always finds it in the past and
      /// derives it from LastSync or from the current time.
      /// </summary>
      public DateTime daNextSync;
      /// <summary>
      /// Hashed install date read from the HKCR key; an empty value makes the trial check treat
      /// this as the first run.
      /// </summary>
      public string stDate = null;
      public string stRegistration = null;
      public int inDisableRegistration = 0;
      public int inDisableExit = 0;
      public int inDisableAbout = 0;
      public int inDisableServers = 0;
      public int inDisableOptions = 0;
      public string stSwitch = null;

      /// <summary>
      /// True while a sync runs or while Activated checks the licence. Timer_Tick, the Sync menu
      /// and Activated do nothing while it is set, and the worker clears it on its last line.
      /// </summary>
      public bool boThreadRunning = false;
      /// <summary>
      /// These three are set only by the m, n and x command-line switches in the constructor.
      /// </summary>
      bool boMinimise = false;
      bool boExit = false;
      bool boSyncNow = false;
      /// <summary>
      /// Set by Timer_Tick for scheduled syncs so the worker minimizes the window when it finishes;
      /// the worker clears it.
      /// </summary>
      public bool boMinAfterSync =false;
      /// <summary>
      /// Result of the licence or trial check in Activated; every way of starting a sync requires
      /// it.
      /// </summary>
      public bool boLicensed = false;

      // Thread message
      public string Message = " ";

      // Stop Thread Switch
      public bool boStopSync=false;

      private System.Windows.Forms.MainMenu mainMenu1;
      private System.Windows.Forms.MenuItem mnuToolsSync;
      private System.Windows.Forms.MenuItem menuItem2;
      private System.Windows.Forms.MenuItem mnuHelpAbout;
      private System.Windows.Forms.MenuItem menuItem3;
      private System.Windows.Forms.MenuItem menuItem4;
      private System.Windows.Forms.MenuItem mnuToolsOptions;
      private System.Windows.Forms.MenuItem mnuToolsRegistration;
      private System.Windows.Forms.MenuItem menuItem1;
      private System.Windows.Forms.MenuItem mnuToolsExit;
      private System.Windows.Forms.Label lblLastSync;
      private System.Windows.Forms.Label lblNextSync;
      private System.Windows.Forms.MenuItem btnSyncNow;
      private System.Windows.Forms.MenuItem btnStopSync;
      private System.Windows.Forms.PictureBox pictureBox1;
      private System.Windows.Forms.PictureBox pictureBox3;
      private System.Windows.Forms.PictureBox pictureBox2;
      private System.Windows.Forms.Label lblSync;
      private System.Windows.Forms.ProgressBar myProgressBar;
      private System.Windows.Forms.MenuItem mnuToolsServers;
      private System.Windows.Forms.Panel panel;
      private System.Windows.Forms.Label lblDays;
      private System.Windows.Forms.Label lblRegistered;
      /// <summary>
      /// Enabled with a one-second interval once the form is built, so Timer_Tick runs every second
      /// for the life of the form.
      /// </summary>
      internal System.Windows.Forms.Timer Timer;

      /// <summary>
      /// Each argument must be exactly m, n or x, in lower case. Any other argument is ignored, and
      /// several may be combined, for example m n x to start minimized, sync once and exit.
      /// </summary>
      public frmMain(string[] stArgArray)
      {
         //
         // Required for Windows Form Designer support
         //
         InitializeComponent();
         
         if (stArgArray.Length > 0)
         { 
            for (int a = 0; a <= stArgArray.Length-1; a++)
            {
               if ( stArgArray[a] == "m" )
                  boMinimise = true;
               else if ( stArgArray[a] == "n" )
                  boSyncNow = true;
               else if ( stArgArray[a] == "x" )
                  boExit = true;
            }
         }

         // Both helpers are created here, before the Load handler runs, because Load uses them
         // straight away.
         myRegistry = new Registry();                     // Registry objects
         myRegistration = new Registration();             // instantiate
      }	

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose(bool disposing)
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
         System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
         this.lblDays = new System.Windows.Forms.Label();
         this.lblRegistered = new System.Windows.Forms.Label();
         this.mainMenu1 = new System.Windows.Forms.MainMenu();
         this.mnuToolsSync = new System.Windows.Forms.MenuItem();
         this.menuItem2 = new System.Windows.Forms.MenuItem();
         this.mnuHelpAbout = new System.Windows.Forms.MenuItem();
         this.menuItem3 = new System.Windows.Forms.MenuItem();
         this.btnSyncNow = new System.Windows.Forms.MenuItem();
         this.btnStopSync = new System.Windows.Forms.MenuItem();
         this.menuItem4 = new System.Windows.Forms.MenuItem();
         this.mnuToolsServers = new System.Windows.Forms.MenuItem();
         this.mnuToolsOptions = new System.Windows.Forms.MenuItem();
         this.mnuToolsRegistration = new System.Windows.Forms.MenuItem();
         this.menuItem1 = new System.Windows.Forms.MenuItem();
         this.mnuToolsExit = new System.Windows.Forms.MenuItem();
         this.lblLastSync = new System.Windows.Forms.Label();
         this.lblNextSync = new System.Windows.Forms.Label();
         this.myProgressBar = new System.Windows.Forms.ProgressBar();
         this.panel = new System.Windows.Forms.Panel();
         this.lblSync = new System.Windows.Forms.Label();
         this.pictureBox1 = new System.Windows.Forms.PictureBox();
         this.pictureBox2 = new System.Windows.Forms.PictureBox();
         this.pictureBox3 = new System.Windows.Forms.PictureBox();
         this.Timer = new System.Windows.Forms.Timer();
         // 
         // lblDays
         // 
         this.lblDays.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
         this.lblDays.Location = new System.Drawing.Point(4, 160);
         this.lblDays.Size = new System.Drawing.Size(168, 20);
         this.lblDays.Text = "Trial time remaining: 0 days";
         this.lblDays.Visible = false;
         // 
         // lblRegistered
         // 
         this.lblRegistered.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
         this.lblRegistered.Location = new System.Drawing.Point(4, 144);
         this.lblRegistered.Size = new System.Drawing.Size(168, 20);
         this.lblRegistered.Text = "This software is Unregistered";
         this.lblRegistered.Visible = false;
         // 
         // mainMenu1
         // 
         this.mainMenu1.MenuItems.Add(this.mnuToolsSync);
         this.mainMenu1.MenuItems.Add(this.menuItem2);
         // 
         // mnuToolsSync
         // 
         this.mnuToolsSync.Text = "Sync!";
         this.mnuToolsSync.Click += new System.EventHandler(this.mnuToolsSync_Click);
         // 
         // menuItem2
         // 
         this.menuItem2.MenuItems.Add(this.mnuHelpAbout);
         this.menuItem2.MenuItems.Add(this.menuItem3);
         this.menuItem2.MenuItems.Add(this.btnSyncNow);
         this.menuItem2.MenuItems.Add(this.btnStopSync);
         this.menuItem2.MenuItems.Add(this.menuItem4);
         this.menuItem2.MenuItems.Add(this.mnuToolsServers);
         this.menuItem2.MenuItems.Add(this.mnuToolsOptions);
         this.menuItem2.MenuItems.Add(this.mnuToolsRegistration);
         this.menuItem2.MenuItems.Add(this.menuItem1);
         this.menuItem2.MenuItems.Add(this.mnuToolsExit);
         this.menuItem2.Text = "Tools";
         // 
         // mnuHelpAbout
         // 
         this.mnuHelpAbout.Text = "About...";
         this.mnuHelpAbout.Click += new System.EventHandler(this.mnuHelpAbout_Click);
         // 
         // menuItem3
         // 
         this.menuItem3.Text = "-";
         // 
         // btnSyncNow
         // 
         this.btnSyncNow.Text = "Sync!";
         this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
         // 
         // btnStopSync
         // 
         this.btnStopSync.Text = "Stop";
         this.btnStopSync.Click += new System.EventHandler(this.btnStopSync_Click);
         // 
         // menuItem4
         // 
         this.menuItem4.Text = "-";
         // 
         // mnuToolsServers
         // 
         this.mnuToolsServers.Text = "Servers...";
         this.mnuToolsServers.Click += new System.EventHandler(this.mnuToolsServers_Click);
         // 
         // mnuToolsOptions
         // 
         this.mnuToolsOptions.Text = "Options...";
         this.mnuToolsOptions.Click += new System.EventHandler(this.mnuToolsOptions_Click);
         // 
         // mnuToolsRegistration
         // 
         this.mnuToolsRegistration.Text = "Registration...";
         this.mnuToolsRegistration.Click += new System.EventHandler(this.mnuToolsRegistration_Click);
         // 
         // menuItem1
         // 
         this.menuItem1.Text = "-";
         // 
         // mnuToolsExit
         // 
         this.mnuToolsExit.Text = "Exit";
         this.mnuToolsExit.Click += new System.EventHandler(this.mnuToolsExit_Click);
         // 
         // lblLastSync
         // 
         this.lblLastSync.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
         this.lblLastSync.Location = new System.Drawing.Point(4, 64);
         this.lblLastSync.Size = new System.Drawing.Size(168, 16);
         this.lblLastSync.Text = "Last Sync: never";
         // 
         // lblNextSync
         // 
         this.lblNextSync.Font = new System.Drawing.Font("Nina", 9.75F, System.Drawing.FontStyle.Regular);
         this.lblNextSync.Location = new System.Drawing.Point(4, 80);
         this.lblNextSync.Size = new System.Drawing.Size(168, 16);
         this.lblNextSync.Text = "Next Sync: not scheduled";
         // 
         // myProgressBar
         // 
         this.myProgressBar.Location = new System.Drawing.Point(4, 100);
         this.myProgressBar.Size = new System.Drawing.Size(168, 20);
         this.myProgressBar.Visible = false;
         // 
         // panel
         // 
         this.panel.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(248)), ((System.Byte)(248)), ((System.Byte)(248)));
         this.panel.Controls.Add(this.lblSync);
         this.panel.Controls.Add(this.pictureBox1);
         this.panel.Controls.Add(this.pictureBox2);
         this.panel.Controls.Add(this.pictureBox3);
         this.panel.Size = new System.Drawing.Size(240, 56);
         // 
         // lblSync
         // 
         this.lblSync.Font = new System.Drawing.Font("Nina", 8F, System.Drawing.FontStyle.Bold);
         this.lblSync.Location = new System.Drawing.Point(2, 18);
         this.lblSync.Size = new System.Drawing.Size(88, 16);
         this.lblSync.Text = "Not Synchronized";
         // 
         // pictureBox1
         // 
         this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
         this.pictureBox1.Size = new System.Drawing.Size(240, 56);
         // 
         // pictureBox2
         // 
         this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
         this.pictureBox2.Size = new System.Drawing.Size(240, 56);
         // 
         // pictureBox3
         // 
         this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
         this.pictureBox3.Size = new System.Drawing.Size(240, 56);
         // 
         // Timer
         // 
         this.Timer.Enabled = true;
         this.Timer.Interval = 1000;
         this.Timer.Tick += new System.EventHandler(this.Timer_Tick);
         // 
         // frmMain
         // 
         this.ClientSize = new System.Drawing.Size(266, 180);
         this.Controls.Add(this.panel);
         this.Controls.Add(this.myProgressBar);
         this.Controls.Add(this.lblNextSync);
         this.Controls.Add(this.lblLastSync);
         this.Controls.Add(this.lblDays);
         this.Controls.Add(this.lblRegistered);
         this.Menu = this.mainMenu1;
         this.Text = "TimeSync";
         this.Resize += new System.EventHandler(this.frmMain_Resize);
         this.FormClosing += new FormClosingEventHandler(this.frmMain_Closing);
         this.Load += new System.EventHandler(this.frmMain_Load);
         this.Activated += new System.EventHandler(this.frmMain_Activated);

      }
      #endregion

      /// <summary>
      /// The main entry point for the application.
      /// </summary>
      static void Main(string[] stArgArray) 
      {
         IntPtr hwnd = IntPtr.Zero;
         
         // Has the application be minimized?
         hwnd=FindWindow(null,myAppName);
         // A zero handle means no window titled myAppName exists, so this copy runs the form.
         // Otherwise a second launch only brings the running copy to the front. Any exception
         // escaping the message loop is shown in a message box.
         if ( hwnd.ToInt32() == 0 )
         {
            // No... start the app
            try
            {
               Application.Run(new frmMain(stArgArray));  
            }            
            catch (Exception ex)
            {
               MessageBox.Show(ex.Message, myAppName);
            }            
         }
         else
         {
            // Yes... show the app
            SetForegroundWindow(hwnd); 
         }          
      }

      // form1 Load Event
      private void frmMain_Load(object sender, System.EventArgs e)
      {
         // Cleared first so that the Activated call at the end of Load is not skipped.
         boThreadRunning = false;
         uint hKey = 0;
  
         // Application Initialized?
         hKey = myRegistry.OpenKey("HKLM",stAppKey);
         // Everything in this block needs the app key to exist under HKLM. If OpenKey returns 0,
         // no defaults are seeded and the menu items keep their designer state.
         if (hKey != 0)
         {
            int value = myRegistry.ReadDWord(hKey,"FirstRun");
            // A FirstRun value of 0 seeds four default servers, each with the same format, which
            // skips seven characters and then reads the date and time, and port 13. It then sets
            // FirstRun to 1 so the seeding happens once.
            if ( value == 0 )
            {
               // DWORD values are passed to WriteString as a one-character string whose character
               // code is the number, here a server count of 4; myMoveServerToEnd writes ports in
               // the same form.
               myRegistry.WriteString(hKey,"TimeServers","REG_DWORD",Convert.ToString(Convert.ToChar(4)));
               myRegistry.WriteString(hKey,"TimeServer1", "REG_SZ","time.nist.gov");
               myRegistry.WriteString(hKey,"TimeServerString1", "REG_SZ",".......yy-MM-dd HH:mm:ss");
               myRegistry.WriteString(hKey,"TimeServerPort1", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
               myRegistry.WriteString(hKey,"TimeServer2", "REG_SZ","utcnist.colorado.edu");
               myRegistry.WriteString(hKey,"TimeServerString2", "REG_SZ",".......yy-MM-dd HH:mm:ss");
               myRegistry.WriteString(hKey,"TimeServerPort2", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
               myRegistry.WriteString(hKey,"TimeServer3", "REG_SZ","time-nw.nist.gov");
               myRegistry.WriteString(hKey,"TimeServerString3", "REG_SZ",".......yy-MM-dd HH:mm:ss");
               myRegistry.WriteString(hKey,"TimeServerPort3", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
               myRegistry.WriteString(hKey,"TimeServer4", "REG_SZ","nist1.datum.com");
               myRegistry.WriteString(hKey,"TimeServerString4", "REG_SZ",".......yy-MM-dd HH:mm:ss");
               myRegistry.WriteString(hKey,"TimeServerPort4", "REG_DWORD",Convert.ToString(Convert.ToChar(13)));
               myRegistry.WriteString(hKey,"FirstRun","REG_DWORD",Convert.ToString(Convert.ToChar(1)));
            }
            
            // Minimize
            inNoMinimize = myRegistry.ReadDWord(hKey,"NoMinimize");
            // A NoMinimize value of 1 rewrites the startup shortcut without the m switch, and any
            // other value adds it, so the choice takes effect at the next boot.
            if ( inNoMinimize == 1 )
            {
               myDisableMinimize();
            }
            else
            {
               myEnableMinimize();
            }
            
            // About
            inDisableAbout = myRegistry.ReadDWord(hKey,"DisableAbout");
            // Each Disable flag equal to 1 greys out the matching menu item; any other value
            // enables it.
            if ( inDisableAbout == 1 )
            {
               mnuHelpAbout.Enabled = false;
            }
            else
            {
               mnuHelpAbout.Enabled = true;
            }

            // Registration
            inDisableRegistration = myRegistry.ReadDWord(hKey,"DisableRegistration");
            if ( inDisableRegistration == 1 )
            {
               mnuToolsRegistration.Enabled = false;
            }
            else
            {
               mnuToolsRegistration.Enabled = true;
            }
            
            // Exit
            inDisableExit = myRegistry.ReadDWord(hKey,"DisableExit");
            if ( inDisableExit == 1 )
            {
               mnuToolsExit.Enabled = false;
            }
            else
            {
               mnuToolsExit.Enabled = true;
            }
            
            // Servers
            inDisableServers = myRegistry.ReadDWord(hKey,"DisableServers");
            if ( inDisableServers == 1 )
            {
               mnuToolsServers.Enabled = false;
            }
            else
            {
               mnuToolsServers.Enabled = true;
            }
            
            // Options
            inDisableOptions = myRegistry.ReadDWord(hKey,"DisableOptions");
            if ( inDisableOptions == 1 )
            {
               mnuToolsOptions.Enabled = false;
            }
            else
            {
               mnuToolsOptions.Enabled = true;
            }
            
            // Closed only inside the block, because a zero handle was never opened.
            myRegistry.CloseKey(hKey);
         }

         // On a fresh start this shows the minimum date, until the Activated call below updates
         // the label from the registry.
         lblNextSync.Text = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();

         // Application Startup/Install Info
         stAppPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

         // User selected mimine on startup
         if (boMinimise)
         {
            // Minimizing finds the window by its title, so it relies on the form's Text matching
            // myAppName; any failure is ignored.
            try
            {
               if ( swLogFile != null )
                  swLogFile.WriteLine(DateTime.Now.ToString() + " About to minimize...");
               IntPtr hwnd = IntPtr.Zero;
               hwnd=FindWindow(null,myAppName);
               ShowWindow(hwnd, SW_MINIMIZE);
               if ( swLogFile != null )
                  swLogFile.WriteLine(DateTime.Now.ToString() + " Minimized");
            }
            catch
            {
            }
         }

         // The licence check, so that the n switch sees its answer
         frmMain_Activated(null, null);

         // Start the thread if parent has been called with the n parameter
         if ( boThreadRunning == false && boLicensed && boSyncNow )
         {
            // The n switch starts one sync only after the licence check has run; the flag is then
            // cleared so it applies to this start only.
            mySyncThread(); 
            boSyncNow = false;
         }
      }

      // Schedule the application to run at the given time
      private void mySetWakeUp(DateTime daWakeUp)
      {
         // Seconds and milliseconds are zeroed, so the run is requested for the start of the
         // minute; for example, 14:37:52 becomes 14:37:00.
         SystemTime systemTime = new SystemTime();
         systemTime.wYear = Convert.ToUInt16(daWakeUp.Year);
         systemTime.wMonth = Convert.ToUInt16(daWakeUp.Month);
         // DayOfWeek is converted through its enum value, with Sunday as 0.
         systemTime.wDayOfWeek = Convert.ToUInt16(daWakeUp.DayOfWeek);
         systemTime.wDay = Convert.ToUInt16(daWakeUp.Day);
         systemTime.wHour = Convert.ToUInt16(daWakeUp.Hour);
         systemTime.wMinute = Convert.ToUInt16(daWakeUp.Minute);
         systemTime.wSecond = 0;
         systemTime.wMilliseconds = 0;
         // The result is not checked; each call registers stAppPath again with the new time.
         CeRunAppAtTime(stAppPath, ref systemTime);
      }
      
      // form1 Activate Event
      private void frmMain_Activated(object sender, System.EventArgs e)
      {
         // If the thread is not running, do the following...
         if ( boThreadRunning == false )
         {
            // Reusing the thread flag makes Timer_Tick and the Sync menu wait while settings and
            // the licence are re-read; it is cleared at the end of this block.
            boThreadRunning = true;             // Block other threads while checking
            boLicensed = false;                 // Establish the license switch

            // Initialize registration operating overlay
            uint hKey=0;
            // A missing HKCR key is created and stDate is set to empty, which makes the trial code
            // below store today's hashed date as the install date.
            hKey = myRegistry.OpenKey("HKCR",stRegKey);
            if ( hKey != 0 )
            {
               stDate=myRegistry.ReadString(hKey,"Default");
            }
            else
            {
               myRegistry.CreateKey("HKCR",stRegKey);
               stDate = "";
            }
            myRegistry.CloseKey(hKey);

            hKey=0;
            hKey = myRegistry.OpenKey("HKLM",stAppKey);
            if (hKey != 0)
            {
               stRegistration = myRegistry.ReadString(hKey,"Registration");
               inDoNotWake = myRegistry.ReadDWord(hKey,"DoNotWake");
               inSyncEvery = myRegistry.ReadDWord(hKey,"SyncEvery");
               // A stored SyncEvery of 0 falls back to 60 minutes.
               if ( inSyncEvery == 0 )
               {
                  inSyncEvery = 60;
               }
               string stLastSync = myRegistry.ReadString(hKey,"LastSync");
               // With a stored LastSync, a past daNextSync becomes LastSync plus the interval; for
               // example, 10:00 with 60 minutes gives 11:00. That time may itself be past and then
               // fires on the next tick. Without a LastSync, a past schedule becomes now so that
               // the first tick syncs.
               if ( stLastSync.Length > 0 )
               {
                  daLastAttemptedSync = Convert.ToDateTime(stLastSync);
                  if ( daNextSync < DateTime.Now )
                  {
                     daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
                  }
                  if ( inDoNotWake == 0 )
                  {
                     // The wake-up is registered again on every activation whenever DoNotWake is
                     // 0.
                     mySetWakeUp(daNextSync);
                  }
                  lblLastSync.Text = "Last Sync: " + stLastSync;
               }
               else
               {
                  if ( daNextSync < DateTime.Now )
                  {
                     daNextSync = DateTime.Now;
                  }
               }
               lblNextSync.Text = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
               inRetries = myRegistry.ReadDWord(hKey,"Retries");
               inNoAutoSync = myRegistry.ReadDWord(hKey,"NoAutoSync");
               inAllowClose = myRegistry.ReadDWord(hKey,"AllowClose");
               inDoNotMoveDown = myRegistry.ReadDWord(hKey,"DoNotMoveDown");
               inNoDial = myRegistry.ReadDWord(hKey,"NoDial");
               inDisableAudio = myRegistry.ReadDWord(hKey,"DisableAudio");
               inTimeServers = myRegistry.ReadDWord(hKey,"TimeServers");
               inDisableRegistration = myRegistry.ReadDWord(hKey,"DisableRegistration");
               inDisableExit = myRegistry.ReadDWord(hKey,"DisableExit");
               inDisableAbout = myRegistry.ReadDWord(hKey,"DisableAbout");
               // Unlike Load, any non-zero value here disables the item.
               if ( Convert.ToBoolean(inDisableRegistration) )
               {
                  mnuToolsRegistration.Enabled = false;       // disable menu
               }
               else
               {
                  mnuToolsRegistration.Enabled = true;       // enable menu
               }
               if ( Convert.ToBoolean(inDisableExit) )
               {
                  mnuToolsExit.Enabled = false;              // disable menu
               }
               else
               {
                  mnuToolsExit.Enabled = true;              // enable menu
               }
               if ( Convert.ToBoolean(inDisableAbout) )
               {
                  mnuHelpAbout.Enabled = false;              // disable menu
               }
               else
               {
                  mnuHelpAbout.Enabled = true;              // enable menu
               }
            }
            myRegistry.CloseKey(hKey);

            // Was product registered?
            if ( stRegistration != "" )
            {
               try
               {
                  // The software counts as registered when the unhashed key starts with myApp,
                  // compared case-insensitively over myApp's length. Any exception while unhashing
                  // or comparing leaves it unregistered.
                  string stCompare = myRegistration.UnHash(stRegistration);   // decode no's
                  string stCheck = myApp;                                     // check String
                  int inLength = myApp.Length;                                // length of search
                  int inReturn = 0;                                           // return result
                  inReturn = String.Compare(stCheck,0,stCompare,0,inLength,true,System.Globalization.CultureInfo.InvariantCulture);
                  if ( inReturn == 0 )
                  {
                     lblRegistered.Text = "This software is Registered";       // mark as registered
                     // The Registered text is set, but this label and the days label are both
                     // hidden.
                     lblRegistered.Visible = false;
                     lblDays.Visible = false;                 // hid number of days left
                     btnSyncNow.Enabled = true;               // enable menu
                     mnuToolsSync.Enabled = true;             // enable menu
                     boLicensed = true;
                  }
                  else
                  {
                     lblRegistered.Text = "This software is Unregistered";      // mark as unregistered
                  }
               }
               catch
               {
                  lblRegistered.Text = "This software is Unregistered";         // mark as unregistered
               }            
            }

            // Show days left
            if ( boLicensed == false )
            {
               // The trial path runs only without a valid key, and it can itself set boLicensed to
               // true.
               try
               {
                  lblRegistered.Visible = true;
                  lblDays.Visible = true;
                  if ( stDate != "" )
                  {
                     string stCompare = myRegistration.UnHash(stDate);          // get hashed data
                     DateTime daTest = Convert.ToDateTime(stCompare);           // convert to date
                     // Today is rebuilt from its short-date string, the same form that was hashed
                     // on first run, so the difference comes out in whole days.
                     DateTime daCurrent = Convert.ToDateTime(DateTime.Today.ToShortDateString()); // this calendar day
                     TimeSpan TS = daCurrent.Subtract(daTest);                  // how long has the app been installed?
                     // The trial lasts 15 days. Installed 10 days ago shows 5 days left; at
                     // exactly 15 days it shows 0 days but stays licensed; from 16 days on,
                     // syncing is disabled.
                     if ( TS.Days > 15 )
                     {
                        lblDays.Text = "Trial time remaining: 0 days";          // no more
                        btnSyncNow.Enabled = false;
                        mnuToolsSync.Enabled = false;
                        boLicensed = false;
                     }
                     else
                     {
                        lblDays.Text = "Trial time remaining: " + Convert.ToString(15 - TS.Days) + " days"; // give trial days left
                        boLicensed = true;
                     }
                  }
                  else
                  {
                     // First Time Run
                     string stToday = DateTime.Today.ToShortDateString();       // this calendar day
                     // On first run, today's hashed date is stored in the HKCR key and syncing is
                     // allowed; later activations count the trial days from this date.
                     string stHash = myRegistration.Hash(stToday);              // hash this date
                     hKey=0;
                     hKey = myRegistry.OpenKey("HKCR",stRegKey);         // write install data
                     boLicensed = true;                                         // rerun to do all the checking right
                     if (hKey != 0)
                     {
                        myRegistry.WriteString(hKey,"Default","REG_SZ",stHash);
                        myRegistry.CloseKey(hKey);
                     }
                  }
               }
               catch
               {
                  // Any failure, such as a stored date that does not unhash or parse, ends the
                  // trial at once and disables syncing.
                  lblDays.Text = "0 days";
                  btnSyncNow.Enabled = false;                                   // disable menu
                  mnuToolsSync.Enabled = false;                                 // disable menu
                  boLicensed = false;
               }
            }
            boThreadRunning = false;            
         }
      }

      // Timer_tick Event
      private void Timer_Tick(object sender, System.EventArgs e)
      {
         // Pending messages are handled before the checks on each one-second tick.
         Application.DoEvents();
 
         // Start sync if no thread running
         if ( boThreadRunning == false && boLicensed && inNoAutoSync == 0 )
         {
            // If sync date if more than than the last sync date, assume time has been changed
            if ( DateTime.Now < daLastAttemptedSync )
            {
               // A clock earlier than the last attempt means the time was set back, so a sync is
               // made due at once.
               daNextSync = DateTime.Now;
            }

            // If it is time to sync... assume scehduled sync
            if ( DateTime.Now >= daNextSync )
            {
               // Only timer-started syncs minimize the window afterwards; syncs started from the
               // menu leave it as it is.
               boMinAfterSync = true;
               mySyncThread();
            }
         }
         
         // Exit?
         if ( boThreadRunning == false && boExit )
         {
            // With the x switch the app exits on the first tick with no sync running, clearing its
            // scheduled wake-up first; together with n, it syncs once and then exits.
            CeRunAppAtTimeCancel(stAppPath,null);
            Application.Exit();
         }
      }

      // Go to thread
      private void btnSyncNow_Click(object sender, System.EventArgs e)
      {
         // Ignored while a sync or the licence check is running, or when the software is
         // unlicensed.
         if ( boThreadRunning == false && boLicensed )
         {
            mySyncThread();
         }
      }

      // Exit
      private void mnuToolsExit_Click(object sender, System.EventArgs e)
      {
         // The scheduled run is cleared before exiting, so the device no longer starts the app.
         CeRunAppAtTimeCancel(stAppPath,null);
         Application.Exit();
      }

      // Regsitration
      private void mnuToolsRegistration_Click(object sender, System.EventArgs e)
      {
         // Opened without waiting; each click creates a new instance of the form.
         Form frmRegistration = new frmRegistration();
         frmRegistration.Show();      // open Registration Form 
      }

      // About
      private void mnuHelpAbout_Click(object sender, System.EventArgs e)
      {
         // Opened without waiting; each click creates a new instance of the form.
         Form frmAbout = new frmAbout();
         frmAbout.Show();      // open About Form 
      }

      // Hide after load
      private void frmMain_Closing(object sender, System.ComponentModel.CancelEventArgs e)
      {
         // Application.Exit closes the form as well: let it
         if ( ((FormClosingEventArgs)e).CloseReason == CloseReason.ApplicationExitCall )
         {
            // Application.Exit closes the form with ApplicationExitCall as the reason; returning
            // without cancelling lets the exit finish.
            return;
         }
         // Any other close only hides the form, so scheduled syncing goes on; when AllowClose is
         // non-zero, the whole application exits instead.
         e.Cancel = true;
         this.Visible = false;
         if ( Convert.ToBoolean(inAllowClose) )
         {
            Application.Exit();
         }
      }
      
      /// <summary>
      /// Starts ExeName with a zeroed 128-byte startup block and blocks the caller until the
      /// process ends, waiting with -1, which means no time limit. It returns true whatever the
      /// native call did, and a null pi is replaced by a local object the caller never sees.
      /// </summary>
      public static bool CreateProcess(string ExeName, string CmdLine, ProcessInfo pi) 
      {

         int inInfinite = -1;
         if ( pi == null )
            pi = new ProcessInfo();

         byte[] structSTARTUPINFO = new byte[128];
         CreateProcess(
            ExeName,                // image name
            CmdLine,                // command line
            IntPtr.Zero,            // process attributes
            IntPtr.Zero,            // thread attributes
            0,                      // inherit
            0,                      // creation flags
            IntPtr.Zero,            // environment
            IntPtr.Zero,            // current directory
            structSTARTUPINFO,      // startup info
            pi                      // process information
            );

         WaitForSingleObject(pi.hProcess,inInfinite);
         return true;
      }
      
      // Play sync ok sound
      private void mySoundSync()
      {
         // The sound file is looked for in the same folder as the executable.
         string stFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
         stFile = System.IO.Path.Combine(stFile, "sync_ok.wav");
         Sound mySound = new Sound(stFile);
         mySound.Play(); 
         mySound = null;
         stFile = null;
      }

      // Play sync fail sound
      private void mySoundFail()
      {
         // The sound file is looked for in the same folder as the executable.
         string stFile = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
         stFile = System.IO.Path.Combine(stFile, "sync_fail.wav");
         Sound mySound = new Sound(stFile);
         mySound.Play(); 
         mySound = null;
         stFile = null;
      }

      // Thread Update Procs
      private void mySyncUpdate(object sender, System.EventArgs e)
      {
         // Runs on the UI thread through Invoke and reads Message, so the worker must set Message
         // just before each call.
         lblSync.Text = Message;
      }
      /// <summary>
      /// Exactly one of the three stacked banner pictures is shown: the first after a failure, the
      /// second while syncing and the third after success.
      /// </summary>
      private void mySyncPic1(object sender, System.EventArgs e)
      {
         pictureBox1.Visible = true;
         pictureBox2.Visible = false;
         pictureBox3.Visible = false;
      }
      private void mySyncPic2(object sender, System.EventArgs e)
      {
         pictureBox1.Visible = false;
         pictureBox2.Visible = true;
         pictureBox3.Visible = false;
      }
      private void mySyncPic3(object sender, System.EventArgs e)
      {
         pictureBox1.Visible = false;
         pictureBox2.Visible = false;
         pictureBox3.Visible = true;
      }
      public void myProgressBarUpdate(object sender, System.EventArgs e)
      {
         // Message must hold a whole number at this point; the worker passes 25 after starting, 50
         // once connected and 100 after the time is set.
         myProgressBar.Value = Convert.ToInt32(Message);
      }
      private void myLastSyncUpdate(object sender, System.EventArgs e)
      {
         lblLastSync.Text = Message;
      }
      private void myNextSyncUpdate(object sender, System.EventArgs e)
      {
         lblNextSync.Text = Message;
      }
      /// <summary>
      /// Finds the window by title, as Main does, and minimizes it; the worker calls it through
      /// Invoke after a timer-started sync.
      /// </summary>
      public void myMinimizer(object sender, System.EventArgs e)
      {
         IntPtr hwnd = IntPtr.Zero;
         hwnd=FindWindow(null,myAppName);
         ShowWindow(hwnd, SW_MINIMIZE);
      }

      // Perform the sync in a new thread so as not to hang the UI
      private void myTimeSync()
      {
         // Also set by mySyncThread; the worker clears it on its last line, which lets Timer_Tick
         // and the menu start the next sync.
         boThreadRunning = true;                      // Establish that a thread is running
         int inTimeout = 1000;                        // sleep time out (ms)

         // Define some objects
         TcpClient tcpclientTIME = new TcpClient();
         // The reply is always decoded as all 64 characters of this buffer, so a format string
         // longer than 64 makes parsing throw and the attempt is reported as a failed set.
         byte[] byteInData = new byte[64];

         // Define some switches
         bool boConnected = false;
         bool boTimeRead = false;
         bool boSyncDone = false;
     
         // Other Vars
         string stTIME = "";
         int inServer=0;

         string stTimeServerName = "";
         string stTimeServerString = "";
         int inTimeServerPort = 0;
         // Counts servers moved to the end during this run. The slot read is inServer minus
         // inMoved, because each move shifts the servers after it down by one.
         int inMoved = 0;
         
         inServer = 1;                               // start at server one

         // What TimeServer shall we sync with?
         for (; inServer <= inTimeServers; inServer++)
         {
            // Each server gets inRetries + 1 attempts; for example, a Retries value of 2 gives
            // attempts 1 to 3.
            inRetry = 0;

            // For each time server... we'll retry a few time if we fail
            while (inRetry <= inRetries)
            {
               boConnected = false;
               boTimeRead = false;
               stTIME = "";
               uint hKey=0;
               
               // Server settings are read again on every attempt. A blank name or format, or a
               // port of 0, falls back to the first default server's values.
               hKey = myRegistry.OpenKey("HKLM",stAppKey);      // get time server data
               if (hKey != 0)
               {
                  stTimeServerName = myRegistry.ReadString(hKey,"TimeServer" + System.Convert.ToString(inServer - inMoved));
                  if ( stTimeServerName == "" )
                  {
                     stTimeServerName = "time.nist.gov";
                  }
                  stTimeServerString = myRegistry.ReadString(hKey,"TimeServerString" + System.Convert.ToString(inServer - inMoved));
                  if ( stTimeServerString == "" )
                  {
                     stTimeServerString = ".......yy-MM-dd HH:mm:ss";
                  }
                  inTimeServerPort = myRegistry.ReadDWord(hKey,"TimeServerPort" + System.Convert.ToString(inServer - inMoved));
                  if ( inTimeServerPort == 0 )
                  {
                     inTimeServerPort = 13;
                  }
                  myRegistry.CloseKey(hKey);
               }

               // Each of the three stages checks boStopSync. Once Stop is pressed, every remaining
               // stage only reschedules, so the loops run out without any network work.
               if ( boStopSync == false )
               {
                  try
                  {
                     Message = "Synchronizing...";
                     lblSync.Invoke(new EventHandler(mySyncUpdate));
                     Message = "Connect: " + stTimeServerName + " (" + Convert.ToString(inRetry+1) + ")";
                     lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                     Message = "25";
                     myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
                     // Recorded before connecting, so a failed run still moves the schedule
                     // forward from this attempt.
                     daLastAttemptedSync = DateTime.Now;

                     // Dial?
                     if ( inNoDial == 0 )
                     {
                        // Invoke dailer to create a connection... if needed
                        HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create("http://www.evverix.co.uk");
                        // The timeout is in milliseconds. Any error from this request is ignored,
                        // because the request only serves to bring up a connection.
                        objRequest.Timeout = 10;
                        try
                        {
                           HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                           objResponse.Close();
                        }
                        catch
                        {
                        }
                     }

                     // Connect to host
                     tcpclientTIME = new TcpClient();
                     // A new client is made for each attempt, since each one is closed after use.
                     // A connect error goes to the catch and leaves boConnected false.
                     tcpclientTIME.Connect(stTimeServerName, inTimeServerPort);
                     boConnected = true;
                  }
                  catch
                  {
                     // Time server error..
                     boConnected = false;
                     tcpclientTIME.Close();
                     Message = "Failed: " + stTimeServerName + " (" + Convert.ToString(inRetry+1) + ")...";
                     lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                  }
               }
               else
               {
                  // When stopped, the next sync is scheduled one interval after the last attempt
                  // and the wake-up is registered again.
                  daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
                  Message = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
                  lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                  if ( inDoNotWake == 0 )
                  {
                     mySetWakeUp(daNextSync);
                  }
               }

               // Did the connection open?
               if ( boStopSync == false )
               {
                  if (boConnected)
                  {
                     // Sync away...
                     try
                     {
                        Message = "Connecting: " + stTimeServerName + " (" + Convert.ToString(inRetry+1) + ")";
                        lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                        Message = "50";
                        myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
                        NetworkStream stream = tcpclientTIME.GetStream();
                        // A single Read of up to 64 bytes; the whole buffer is decoded however
                        // many bytes arrived.
                        stream.Read(byteInData, 0, 64);
                        stTIME = System.Text.Encoding.ASCII.GetString(byteInData, 0, 64);
                        tcpclientTIME.Close();
                        boTimeRead = true;
                     }
                     catch
                     {
                        // Time server error..
                        boTimeRead = false;
                        tcpclientTIME.Close();
                        Message = "Failed: " + stTimeServerName + " (" + Convert.ToString(inRetry+1) + ")...";
                        lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                     }
                  }
               }
               else
               {
                  daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
                  Message = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
                  lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                  if ( inDoNotWake == 0 )
                  {
                     mySetWakeUp(daNextSync);
                  }
               }

               if ( boStopSync == false )
               {
                  if (boTimeRead)
                  {
                     try
                     {
                        // Convert netowrk inTimeString into ddate
                        string stTimeToken = "";
                        string stTimeString = "";    // used to time string
                        string stFormatString = "";  // used to format DateTime
                        // The server's format string is matched position by position against the
                        // reply. A dot skips that reply character. Any other character keeps the
                        // reply character and joins the format used by ParseExact, and a space in
                        // the reply under a non-space format character becomes 0. For example,
                        // format ..HH:mm with reply ab 9:05 gives 09:05 parsed as HH:mm.
                        for (int i = stTimeServerString.Length, e=0; e != i; e++)
                        {
                           stTimeToken = stTimeServerString.Substring(e, 1);
                           if (stTimeToken != ".")
                           {
                              if ( stTIME.Substring(e,1) == " " && stTimeToken != " " )
                              {
                                 stTimeString += "0";
                              }
                              else
                              {
                                 stTimeString += stTIME.Substring(e,1);
                              }
                              stFormatString += stTimeServerString.Substring(e, 1);
                           }
                        }

                        // Parsing uses a culture built from the current culture's name.
                        System.Globalization.CultureInfo myCI = new System.Globalization.CultureInfo(Convert.ToString(System.Globalization.CultureInfo.CurrentCulture));
                        DateTime adjDate = DateTime.ParseExact(stTimeString, stFormatString, myCI);

                        // Set PocketPC system time
                        SystemTime systemTime = new SystemTime();
                        systemTime.wYear = Convert.ToUInt16(adjDate.Year);
                        systemTime.wMonth = Convert.ToUInt16(adjDate.Month);
                        systemTime.wDayOfWeek = Convert.ToUInt16(adjDate.DayOfWeek);
                        systemTime.wDay = Convert.ToUInt16(adjDate.Day);
                        systemTime.wHour = Convert.ToUInt16(adjDate.Hour);
                        systemTime.wMinute = Convert.ToUInt16(adjDate.Minute);
                        systemTime.wSecond = Convert.ToUInt16(adjDate.Second);
                        // SetSystemTime treats these fields as UTC, so the server's text must
                        // carry UTC time; milliseconds are set to zero.
                        systemTime.wMilliseconds = 0;

                        // force system time to DateTime
                        SetSystemTime(ref systemTime);
                        Message = "Last Sync: " + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                        lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
                        Message = "100";
                        myProgressBar.Invoke(new EventHandler(myProgressBarUpdate));
                        daLastAttemptedSync = DateTime.Now;
                        daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
                        Message = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
                        lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                        if ( inDoNotWake == 0 )
                        {
                           mySetWakeUp(daNextSync);
                        }
                        // Success sets both loop counters to their limits, so the while and the
                        // for end after their increments, and boSyncDone stops the move-to-end
                        // step.
                        inRetry = inRetries;
                        inServer = inTimeServers;
                        boSyncDone = true;
                     }
                     catch
                     {
                        // oops..
                        Message = "Failed to set time. Check NTP String Format.";
                        lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
                     }
                     // Reached only after a read. A failed parse waits one second before the next
                     // attempt, while a success is already at the limit and skips the wait.
                     if ( inRetry != inRetries )
                     {
                        System.Threading.Thread.Sleep(inTimeout);
                     }
                  }
               }
               else
               {
                  daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
                  Message = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
                  lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
                  if ( inDoNotWake == 0 )
                  {
                     mySetWakeUp(daNextSync);
                  }
               }
               inRetry = inRetry + 1;
            }

            // A server that failed every retry goes to the end of the list; the next one takes its place
            if ( boSyncDone == false && inDoNotMoveDown == 0 && boStopSync == false )
            {
               // With four servers and slot 1 failing, that server moves to slot 4 and inMoved
               // becomes 1. The next pass, with inServer 2, then reads slot 1 again, which now
               // holds the old second server.
               myMoveServerToEnd(inServer - inMoved);
               inMoved++;
            }
         }

         // Tidy up what we haven't closed yet
         if (boSyncDone)
         {
            // Success saves LastSync as short date and time, the same text Activated later parses
            // to rebuild the schedule.
            Message = "Synchronized";
            lblSync.Invoke(new EventHandler(mySyncUpdate));
            Invoke(new EventHandler(mySyncPic3));
            if ( inDisableAudio == 0 )
            {
               mySoundSync();
            }
            Message = "Last Sync: " + daLastAttemptedSync.ToShortDateString() + " " + daLastAttemptedSync.ToShortTimeString();
            lblLastSync.Invoke(new EventHandler(myLastSyncUpdate));
            uint hKey=0;
            hKey = myRegistry.OpenKey("HKLM",stAppKey);
            if (hKey != 0)
            {
               myRegistry.WriteString(hKey,"LastSync", "REG_SZ", daLastAttemptedSync.ToShortDateString() + " " + daLastAttemptedSync.ToShortTimeString());
               myRegistry.CloseKey(hKey);
            }
         }
         else
         {
            // On failure the next sync is one interval after the last attempt, so unreachable
            // servers are tried again on the normal schedule.
            Message = "Not Synchronized";
            lblSync.Invoke(new EventHandler(mySyncUpdate));
            Invoke(new EventHandler(mySyncPic1));
            if ( inDisableAudio == 0 )
            {
               mySoundFail();
            }
            // move shceduled sync on by one for non responsive server
            daNextSync = daLastAttemptedSync.AddMinutes(inSyncEvery);
            Message = "Next Sync: " + daNextSync.ToShortDateString() + " " + daNextSync.ToShortTimeString();
            lblNextSync.Invoke(new EventHandler(myNextSyncUpdate));
            if ( inDoNotWake == 0 )
            {
               mySetWakeUp(daNextSync);
            }
         }
         if ( boLicensed )
         {
            // UI changes go through Invoke because this code runs on the worker thread.
            // boThreadRunning is cleared only after them, so a new sync cannot start while the
            // controls are being restored.
            Invoke(new EventHandler(myReEnableControls));
         }
         if (boMinAfterSync)
         {
            Invoke(new EventHandler(myMinimizer));
         }
         boMinAfterSync = false;
         boThreadRunning = false;
      }
      /// <summary>
      /// Undoes myDisableControls, while keeping the Disable flags loaded from the registry.
      /// </summary>
      private void myReEnableControls(object sender, System.EventArgs e)
      {
         if ( boLicensed )
         {
            btnSyncNow.Enabled = true;
            mnuToolsSync.Text = "Sync!";
            btnStopSync.Enabled = false;
            mnuToolsExit.Enabled = inDisableExit != 1;
            myProgressBar.Visible = false;
            mnuToolsOptions.Enabled = inDisableOptions != 1;
            mnuToolsServers.Enabled = inDisableServers != 1;
         }
      }

      // Move stored server number inServerNo to the end of the list
      private void myMoveServerToEnd(int inServerNo)
      {
         // Saves the chosen entry, shifts every later entry down one slot and writes the saved
         // entry into the last slot; for example, moving 2 of 4 leaves the order 1, 3, 4, 2.
         uint hKey = myRegistry.OpenKey("HKLM",stAppKey);
         if (hKey != 0)
         {
            string stName = myRegistry.ReadString(hKey,"TimeServer" + inServerNo.ToString());
            string stFormat = myRegistry.ReadString(hKey,"TimeServerString" + inServerNo.ToString());
            int inPort = myRegistry.ReadDWord(hKey,"TimeServerPort" + inServerNo.ToString());
            for (int i = inServerNo; i < inTimeServers; i++)
            {
               myRegistry.WriteString(hKey,"TimeServer" + i.ToString(),"REG_SZ",myRegistry.ReadString(hKey,"TimeServer" + (i + 1).ToString()));
               myRegistry.WriteString(hKey,"TimeServerString" + i.ToString(),"REG_SZ",myRegistry.ReadString(hKey,"TimeServerString" + (i + 1).ToString()));
               // Ports are rewritten in the same one-character form that Load uses for DWORD
               // values.
               myRegistry.WriteString(hKey,"TimeServerPort" + i.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(myRegistry.ReadDWord(hKey,"TimeServerPort" + (i + 1).ToString()))));
            }
            myRegistry.WriteString(hKey,"TimeServer" + inTimeServers.ToString(),"REG_SZ",stName);
            myRegistry.WriteString(hKey,"TimeServerString" + inTimeServers.ToString(),"REG_SZ",stFormat);
            myRegistry.WriteString(hKey,"TimeServerPort" + inTimeServers.ToString(),"REG_DWORD",Convert.ToString(Convert.ToChar(inPort)));
            myRegistry.CloseKey(hKey);
         }
      }
      /// <summary>
      /// Runs on the UI thread before the worker starts. It switches mnuToolsSync to Stop, and
      /// mnuToolsSync_Click reads that text to choose between starting and stopping.
      /// </summary>
      private void myDisableControls()
      {
         btnSyncNow.Enabled = false;
         mnuToolsSync.Text = "Stop";
         btnStopSync.Enabled = true;
         mnuToolsExit.Enabled = false;
         myProgressBar.Value = 0;
         myProgressBar.Visible = true;
         lblSync.Text = "Synchronizing...";
         mySyncPic2(null,null);
         mnuToolsOptions.Enabled = false;
         mnuToolsServers.Enabled = false;
      }
      private void mySyncThread()
      {
         // Set on the UI thread before the thread starts, so any check made before the worker runs
         // already sees a sync in progress.
         boThreadRunning = true;
         boStopSync = false;
         myDisableControls();
         Thread myThread = new Thread(new ThreadStart(myTimeSync));
         myThread.Start();
      }

      private void myEnableMinimize()
      {
         try
         {
            // The startup shortcut is read as a text line made of the target length, a # sign, the
            // quoted executable path and optional switches. The shortcut is rewritten with the m
            // switch when its first line does not end in m; for example, the path \A.exe gives
            // 10#"\A.exe" m. Any failure, such as a missing shortcut, is ignored.
            string path = @"\Storage\Windows\StartUp\mTimeSync.lnk";

            StreamReader sr = new StreamReader(path);
            string line = sr.ReadLine();
            sr.Close();
            if ( line.EndsWith("m") == false )
            {
               string txtRecord = "\""+Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location)+"\" " + "m";
               txtRecord = Convert.ToString(txtRecord.Length) + "#" + txtRecord;
               File.Delete(path);
               StreamWriter sw = new StreamWriter(path, false);
               sw.Write(txtRecord);
               sw.Close();
            }
         }
         catch
         {
         }
      }

      private void myDisableMinimize()
      {
         try
         {
            string path = @"\Storage\Windows\StartUp\mTimeSync.lnk";

            StreamReader sr = new StreamReader(path);
            string line = sr.ReadLine();
            sr.Close();
            // When the line ends in m, the shortcut is rewritten with no switches at all, for
            // example 8#"\A.exe"; any other switches in it are dropped as well.
            if ( line.EndsWith("m") == true )
            {
               string txtRecord = "\""+Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location)+"\"";
               txtRecord = Convert.ToString(txtRecord.Length) + "#" + txtRecord;
               File.Delete(path);
               StreamWriter sw = new StreamWriter(path, false);
               sw.Write(txtRecord);
               sw.Close();
            }
         }
         catch
         {
         }
      }

      private void btnStopSync_Click(object sender, System.EventArgs e)
      {
         // Stop the thread
         boStopSync = true;
         // Sets the flag the worker checks between stages. The worker then reschedules from its
         // last attempt, which overwrites this value.
         daNextSync = DateTime.Now.AddMinutes(inSyncEvery);
         btnStopSync.Enabled = false;
         lblNextSync.Text = "Cancelling...";
      }

      private void mnuToolsSync_Click(object sender, System.EventArgs e)
      {
         // The menu text, kept up to date by myDisableControls and myReEnableControls, decides
         // whether this click starts or stops a sync.
         if ( mnuToolsSync.Text == "Sync!" )
         {
            mnuToolsSync.Text = "Stop";
            btnSyncNow_Click(null,null);
         }
         else
         {
            mnuToolsSync.Text = "Sync!";
            btnStopSync_Click(null,null);
         }
      }

      private void mnuToolsServers_Click(object sender, System.EventArgs e)
      {
         Form frmServers = new frmServers();
         frmServers.Show();      // open servers Form 
      }

      private void mnuToolsOptions_Click(object sender, System.EventArgs e)
      {
         Form frmOptions = new frmOptions();
         frmOptions.Show();      // open Options Form 
      }

      private void frmMain_Resize(object sender, System.EventArgs e)
      {
         // The 240-pixel picture boxes are kept flush right, and the progress bar keeps a 4-pixel
         // margin on each side.
         panel.Width = ClientRectangle.Width;
         pictureBox1.Left = ClientRectangle.Width - 240;
         pictureBox2.Left = ClientRectangle.Width - 240;
         pictureBox3.Left = ClientRectangle.Width - 240;
         myProgressBar.Width = ClientRectangle.Width - 8;
      }
   }
}
