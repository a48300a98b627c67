using System;
using System.Runtime.InteropServices;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Windows only: asks user32 whether the screen saver is running.
	/// </summary>
	public class SystemParameterInfoWrapper
	{
		private const int SPI_GETSCREENSAVERRUNNING = 0x0072;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SystemParametersInfo(int uiAction, int uiParam, ref int pvParam, int fWinIni);

		public static bool IsScreenSaverRunning()
		{
			int running = 0;
			SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
			return running != 0;
		}
	}
}
