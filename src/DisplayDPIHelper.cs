using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace mibelia
{
	/// <summary>
	/// An helper class to manage the display system dynamic dpi.
	/// </summary>
	class DisplayDPIHelper
	{

		/// <summary>
		/// Shcore exports these functions only from Windows 8.1 on; on older systems the first call
		/// throws EntryPointNotFoundException or DllNotFoundException.
		/// </summary>
		[DllImport("SHCore.dll", SetLastError = true)]
		static extern int SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);

        [DllImport("SHCore.dll", SetLastError = true)]
		static extern int GetProcessDpiAwareness(IntPtr hprocess, out PROCESS_DPI_AWARENESS awareness);
        
        [DllImport("gdi32.dll")]
		static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

		[DllImport("user32.dll")]
		static extern int ReleaseDC([In] IntPtr hWnd, [In] IntPtr hDC);

		[DllImport("user32.dll")]
		static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

		[DllImport("Shcore.dll")]
		static extern int GetDpiForMonitor([In] IntPtr hmonitor, [In] DpiType dpiType, out uint dpiX, out uint dpiY);

		#region DLL import
		[DllImport("user32.dll")]
		static extern IntPtr GetDC(IntPtr hWnd);
		#endregion

		#region Constants
		private const int S_OK = 0;
		private const int LOGPIXELSX = 88;
		private const int LOGPIXELSY = 90;

		private const int MONITOR_DEFAULTTONULL = 0;
		private const int MONITOR_DEFAULTTOPRIMARY = 1;
		private const int MONITOR_DEFAULTTONEAREST = 2;
		#endregion

		/// <summary>
		/// Returns the currently utilized monitor DPI awerness level.
		/// </summary>
		/// <returns>The DPI awerness level as a PROCESS_DPI_AWARENESS enum value (which can be Process_DPI_Unaware, Process_System_DPI_Aware or Process_Per_Monitor_DPI_Aware).</returns>
		public PROCESS_DPI_AWARENESS GetPerMonitorDPIAware()
		{
			PROCESS_DPI_AWARENESS awareDPILevel;
			// The return value is an HRESULT; anything other than S_OK is turned into an
			// exception.
			int result = GetProcessDpiAwareness(Process.GetCurrentProcess().Handle, out awareDPILevel);
			if (result != S_OK)
				{
				throw new Exception("DisplayDPIHelper::GetPerMonitorDPIAware() :  Error reading the process DPI level.");
				}

			return awareDPILevel;
		}

		/// <summary>
		/// Sets the monitor DPI awerness level to process_per_monitor_dpi_aware (levle 2).
		/// </summary>
		/// <returns>True on success, False else.</returns>
		public bool SetPerMonitorDPIAware()
		{
			// Windows lets the awareness be set only once per process; if a manifest or an earlier
			// call already set it, this returns an error and the method returns false.
			int result = SetProcessDpiAwareness(PROCESS_DPI_AWARENESS.Process_Per_Monitor_DPI_Aware);
			if (result != S_OK)
				return false;
			else
				return true;
		}

        /// <summary>
        /// Reads the dpi for a window.
        /// </summary>
        /// <param name="hwnd">Handle to the window.</param>
        /// <returns>List of unsigned integers. First value is to x-dpi, second value ist the y-dpi.</returns>
        public List<uint> GetDpiForWindow(IntPtr hwnd)
        {
            return GetDpiForHwnd(hwnd); 
             }

		/// <summary>
		/// Returns the DPI for a given window handle (hWnd).
		/// </summary>
		/// <param name="hWnd">Windows handle of a window (for example my_wpf_window.Handle).</param>
		/// <returns>List of unsigned integers. First value ist to x-dpi, second value is the y-dpi.</returns>
		public List<uint> GetDpiForHwnd(IntPtr hWnd)
		{
			List<uint> dpis = new List<uint>() ;
			// MONITOR_DEFAULTTONEAREST always yields a monitor, even for a window that is
			// off-screen or spans several monitors.
			var monitor = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
			uint x, y;
			// Effective DPI includes the user's scaling setting, e.g. 144 at 150 %.
			if (GetDpiForMonitor(monitor, DpiType.Effective, out x, out y) == S_OK)
			{
				dpis.Add(x);
				dpis.Add(y);
			}
			else
			{
				// Falls back to 96, the 100 % scaling baseline.
				dpis.Add(96);
				dpis.Add(96);
			}
			return dpis;
		}


		/// <summary>
		/// Returns the DPI as non-scaled integers for the whole system.
		/// </summary>
		/// <returns>List of integers. First value is x-dpi, second value ist y-dpi.</returns>
		public List<int> GetSystemDPI()
		{
			int DPI_X = 0;
			int DPI_Y = 0;
			// A null window handle gives the DC for the whole screen, so this reports the system
			// DPI rather than the DPI of any single monitor. The DC must be released after use.
			IntPtr iDC = GetDC(System.IntPtr.Zero);
			DPI_X = GetDeviceCaps(iDC, LOGPIXELSX);
			DPI_Y = GetDeviceCaps(iDC, LOGPIXELSY);
			ReleaseDC(System.IntPtr.Zero, iDC);

			List<int> dpis = new List<int>();
			dpis.Add(DPI_X);
			dpis.Add(DPI_Y);
			return dpis;
		}

		public enum DeviceCap
		{
			VERTRES = 10,
			DESKTOPVERTRES = 117
		}

		public enum PROCESS_DPI_AWARENESS
		{
			Process_DPI_Unaware = 0,
			Process_System_DPI_Aware = 1,
			Process_Per_Monitor_DPI_Aware = 2
		}

		public enum DpiType
		{
			Effective = 0,
			Angular = 1,
			Raw = 2,
		}
	}
}
