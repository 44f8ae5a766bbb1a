namespace EvveRix.NotifyIcon
{
  using System;
  using System.Drawing;

	public class NotifyIcon
	{
    // Raised when the user taps the icon
    public event EventHandler Click;

    private System.Windows.Forms.NotifyIcon myIcon;

		public NotifyIcon()
		{
		}

    public void Add()
    {
      // Puts the program's icon in the system tray
      if (myIcon == null)
      {
        myIcon = new System.Windows.Forms.NotifyIcon();
        myIcon.Icon = SystemIcons.Application;
        myIcon.Click += new EventHandler(myIcon_Click);
      }
      myIcon.Visible = true;
    }

    public void Remove()
    {
      // Takes the icon out of the system tray
      if (myIcon != null)
      {
        myIcon.Visible = false;
        myIcon.Dispose();
        myIcon = null;
      }
    }

    private void myIcon_Click(object sender, EventArgs e)
    {
      if (Click != null)
      {
        Click(this, e);
      }
    }
	}
}
