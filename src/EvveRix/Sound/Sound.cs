/*
 * Plays a WAV file through coredll.dll's PlaySound: the constructor stores the path, and each Play
 * passes it with the filename and asynchronous flags so the call returns at once.
 */
namespace EvveRix.Sound
{
  using System;
  using System.Runtime.InteropServices;

	public class Sound
	{
    private const int SND_ASYNC = 0x0001;
    private const int SND_FILENAME = 0x00020000;

    [DllImport("coredll.dll")]
    private static extern int PlaySound(string szSound, IntPtr hMod, int flags);

    private string stFile;

		public Sound(string stFileName)
		{
      stFile = stFileName;
		}

    public void Play()
    {
      // Plays the WAV file without waiting for it to end
      PlaySound(stFile, IntPtr.Zero, SND_ASYNC | SND_FILENAME);
    }
	}
}
