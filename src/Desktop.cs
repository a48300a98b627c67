/*
 * Opens a named desktop with only the right to switch to it, and Show switches input to it; Open
 * must run first, since its handle is what Show uses and what the finalizer closes.
 */
using System;
using System.Runtime.InteropServices;

namespace InternalInstantMessenger
{
	/// <summary>
	/// Windows only: a named desktop. Show switches to it, which fails while the workstation
	/// is locked.
	/// </summary>
	public class Desktop
	{
		private const uint DESKTOP_SWITCHDESKTOP = 0x0100;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr OpenDesktop(string lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool SwitchDesktop(IntPtr hDesktop);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool CloseDesktop(IntPtr hDesktop);

		private IntPtr handle = IntPtr.Zero;

		public bool Open(string name)
		{
			// A failed open leaves the handle zero, so Open returns false.
			handle = OpenDesktop(name, 0, false, DESKTOP_SWITCHDESKTOP);
			return handle != IntPtr.Zero;
		}

		public bool Show()
		{
			return SwitchDesktop(handle);
		}

		~Desktop()
		{
			// Zero when Open was never called or failed, so nothing is closed.
			if(handle != IntPtr.Zero)
			{
				CloseDesktop(handle);
			}
		}
	}
}
