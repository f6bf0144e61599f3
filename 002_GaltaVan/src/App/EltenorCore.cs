using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;

namespace App
{
	internal interface IProfilerSession
	{

		void SaveLog(string fileName); 

		void SaveLogAs(string fileName);

		GaltaVan.Profiler.SnapShotSaveSelection[] ChooseSnapshotsToSave(GaltaVan.Profiler.ActiveSession session, GaltaVan.Profiler.SnapshotHeader[] snapshots); 

		string GetStatusText();

		void Reset();

		bool TryAttach(string target); 

		GaltaVan.Profiler.SnapshotOptions CollectLeaks(GaltaVan.Profiler.ProfiledProcess process, GaltaVan.Profiler.Memory.MemoryLeak[] leaks); 

		void Pause();

		bool IsRunning(); 

		void SetTitle(string title); 

		GaltaVan.NetMemProfiler.IAsyncOpWaiter AsyncWaiter
		{get;
		}
	}
}

namespace GaltaVan.WinInterop.Msi
{
	[SuppressUnmanagedCodeSecurity]
	internal static class UnsafeNativeMethods
	{
		/// <summary>
		/// MsiLocateComponent and MsiGetComponentPath treat pathLength as in/out: pass the
		/// StringBuilder capacity in characters, and on return it holds the length written or the
		/// length needed. Check the returned INSTALLSTATE before reading path. CharSet.Auto selects
		/// the wide entry points on Windows NT, so lengths count UTF-16 characters.
		/// </summary>
		[DllImport("msi", EntryPoint = "MsiLocateComponent", CharSet = CharSet.Auto)]
		internal static extern INSTALLSTATE MsiLocateComponent([MarshalAs(UnmanagedType.LPTStr)] string componentId, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder path, ref int pathLength); 


		/// <summary>
		/// productCode and componentId are GUID strings in braces. The returned path is valid only
		/// when the INSTALLSTATE reports the component as installed or locally available.
		/// </summary>
		[DllImport("msi", EntryPoint = "MsiGetComponentPath", CharSet = CharSet.Auto)]
		internal static extern INSTALLSTATE MsiGetComponentPath([MarshalAs(UnmanagedType.LPTStr)] string productCode, [MarshalAs(UnmanagedType.LPTStr)] string componentId, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder path, ref int pathLength); 
	}

	/// <summary>
	/// The installation state that MsiLocateComponent and MsiGetComponentPath return.
	/// </summary>
	internal enum INSTALLSTATE
	{
		INSTALLSTATE_NOTUSED = -7,
		INSTALLSTATE_BADCONFIG = -6,
		INSTALLSTATE_INCOMPLETE = -5,
		INSTALLSTATE_SOURCEABSENT = -4,
		INSTALLSTATE_MOREDATA = -3,
		INSTALLSTATE_INVALIDARG = -2,
		INSTALLSTATE_UNKNOWN = -1,
		INSTALLSTATE_BROKEN = 0,
		INSTALLSTATE_ADVERTISED = 1,
		INSTALLSTATE_ABSENT = 2,
		INSTALLSTATE_LOCAL = 3,
		INSTALLSTATE_SOURCE = 4,
		INSTALLSTATE_DEFAULT = 5
	}
}
