/*
 * Runs a hidden message window that owns the app's notification-area icon and turns window
 * messages into calls to the host's callbacks. The constructor registers a uniquely named class,
 * creates the window, subscribes it to session notifications and adds the icon; any failure
 * disposes what was built and rethrows. Dispatch re-adds the icon after TaskbarCreated, reacts to
 * icon events, and passes two message kinds' wParam to WorkspaceNotifications. Dispose releases
 * the icon, window and class.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace CrossInput.Windows;

internal sealed class TrayHost : IDisposable
{
	/// <summary>
	/// Held in a field so the delegate used as the window procedure is not collected while the
	/// window can still call it.
	/// </summary>
	private readonly WndProc procedure;
	private readonly string className;
	private nint module, window, productIcon;
	private readonly Action show, toggle, quit, platformPause;
	private readonly Func<bool> running;
	private readonly WorkspaceNotifications availability;
	private readonly uint taskbarCreated;
	private NotifyData data;
	private bool registered, disposed;

	public TrayHost(Action show, Action toggle, Action quit, Action platformPause, Func<bool> running, Action<byte, bool>? availability = null)
	{
		// A fresh GUID makes the class name unique, so a second TrayHost in the process does not
		// collide at RegisterClassEx.
		className="CrossInput.Tray."+Guid.NewGuid().ToString("N");
		module=GetModuleHandle(null);
		taskbarCreated=RegisterWindowMessage("TaskbarCreated");
		this.show=show; this.toggle=toggle; this.quit=quit; this.platformPause=platformPause; this.running=running;
		// Without a handler, any report with restored false pauses the platform, and restorations
		// are ignored.
		this.availability=new(availability??((_,restored)=>{if(!restored)platformPause();}));
		procedure=Dispatch;
		var wc=new WindowClass{Size=(uint)Marshal.SizeOf<WindowClass>(),Procedure=procedure,Instance=module,ClassName=className};
		if (RegisterClassEx(ref wc)==0) throw new Win32Exception(Marshal.GetLastWin32Error());
		try
		{
			window=CreateWindowEx(0,className,"GCmesh runtime",0,0,0,0,0,nint.Zero,nint.Zero,module,nint.Zero);
			if(window==nint.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
			if(!WTSRegisterSessionNotification(window,0)) throw new Win32Exception(Marshal.GetLastWin32Error());
			registered=true;
			var path=Path.Combine(AppContext.BaseDirectory,"GCmeshTray.ico");
			// The icon file is optional; if it is missing or fails to load, the handle stays zero
			// and the stock LoadIcon icon is used.
			if(File.Exists(path)) productIcon=LoadImage(nint.Zero,path,1,GetSystemMetrics(49),GetSystemMetrics(50),0x10);
			data=new NotifyData{Size=(uint)Marshal.SizeOf<NotifyData>(),Window=window,Id=1,Flags=0x87,Callback=0x8001,Icon=productIcon!=nint.Zero?productIcon:LoadIcon(nint.Zero,32512),Tip=L10n.T("GCmesh — ustawienia"),Info="",Title=""};
			Add();
		}
		catch { Dispose(); throw; }
	}

	/// <summary>
	/// Called at construction and after a taskbar restart; sets Version to 4 for a second call, and
	/// if that fails, issues the call Dispose uses for removal before throwing.
	/// </summary>
	private void Add()
	{
		if(!ShellNotifyIcon(0,ref data)) throw new Win32Exception(Marshal.GetLastWin32Error());
		data.Version=4;
		if(!ShellNotifyIcon(4,ref data))
		{
			ShellNotifyIcon(2,ref data);
			throw new IOException("Tray version negotiation failed");
		}
	}

	private nint Dispatch(nint hwnd, uint message, nuint w, nint l)
	{
		// Exceptions from callbacks are caught and pause the platform, and the message still goes
		// to DefWindowProc instead of escaping the window procedure.
		try
		{
			// If re-adding the icon fails, the platform is paused and settings are shown instead.
			if(message==taskbarCreated&&!disposed)
			{
				try{Add();}
				catch{platformPause();show();}
			}
			if(message==0x8001)
			{
				// The low 16 bits of lParam carry the icon event: three codes open settings and
				// 0x7b opens the menu.
				var mouse=(uint)l.ToInt64()&0xffff;
				if(mouse is 0x203 or 0x400 or 0x401) show();
				if(mouse==0x7b) Menu();
			}
			if(message==0x218) availability.Power(w.ToUInt64());
			if(message==0x2b1) availability.Session(w.ToUInt64());
			if(message==0x11)
			{
				platformPause();
				return new(1);
			}
			// With a nonzero wParam, the platform is paused before quit runs; for 0x11 above, it
			// pauses and returns 1 without DefWindowProc.
			if(message==0x16&&w!=nuint.Zero)
			{
				platformPause();
				quit();
			}
		}
		catch{platformPause();}
		return DefWindowProc(hwnd,message,w,l);
	}

	/// <summary>
	/// Built fresh on each open, so the pause item's text follows running() at that moment. The
	/// window is brought to the foreground before tracking and a message with id 0 is posted after.
	/// The returned id maps 1, 2 and 3 to show, toggle and quit.
	/// </summary>
	private void Menu()
	{
		var menu=CreatePopupMenu();
		if(menu==nint.Zero) return;
		try
		{
			AppendMenu(menu,0,1,L10n.T("Otwórz ustawienia"));
			AppendMenu(menu,0,2,running()?L10n.T("Wstrzymaj sterowanie"):L10n.T("Wznów sterowanie"));
			AppendMenu(menu,0x800,0,"");
			AppendMenu(menu,0,3,L10n.T("Zakończ GCmesh"));
			GetCursorPos(out var p);
			SetForegroundWindow(window);
			var id=TrackPopupMenu(menu,0x180,p.X,p.Y,0,window,nint.Zero);
			PostMessage(window,0,nuint.Zero,nint.Zero);
			if(id==1) show(); else if(id==2) toggle(); else if(id==3) quit();
		}
		finally{DestroyMenu(menu);}
	}

	/// <summary>
	/// Repeat calls return at once. It also runs on a partly built object from the constructor's
	/// catch, so window and icon releases check their handles and session unregistration checks
	/// registered.
	/// </summary>
	public void Dispose()
	{
		if(disposed) return;
		disposed=true;
		if(window!=nint.Zero)
		{
			ShellNotifyIcon(2,ref data);
			if(registered) WTSUnRegisterSessionNotification(window);
			DestroyWindow(window);
			window=nint.Zero;
		}
		UnregisterClass(className,module);
		if(productIcon!=nint.Zero){DestroyIcon(productIcon);productIcon=nint.Zero;}
		GC.KeepAlive(procedure);
	}

	[UnmanagedFunctionPointer(CallingConvention.Winapi)]private delegate nint WndProc(nint h,uint m,nuint w,nint l);
	[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct WindowClass{public uint Size,Style;public WndProc Procedure;public int ClassExtra,WindowExtra;public nint Instance,Icon,Cursor,Background;public string? MenuName,ClassName;public nint SmallIcon;}
	[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]private struct NotifyData{public uint Size;public nint Window;public uint Id,Flags,Callback;public nint Icon;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)]public string Tip;public uint State,StateMask;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=256)]public string Info;public uint Version;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=64)]public string Title;public uint InfoFlags;public Guid Guid;public nint BalloonIcon;}
	private struct Point{public int X,Y;}
	[DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern ushort RegisterClassEx(ref WindowClass c);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern bool UnregisterClass(string name,nint instance);
	[DllImport("user32.dll",CharSet=CharSet.Unicode,SetLastError=true)]private static extern nint CreateWindowEx(uint ex,string cls,string title,uint style,int x,int y,int width,int height,nint parent,nint menu,nint instance,nint param);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern nint DefWindowProc(nint h,uint m,nuint w,nint l);
	[DllImport("user32.dll")]private static extern bool DestroyWindow(nint h);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern uint RegisterWindowMessage(string text);
	[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]private static extern nint GetModuleHandle(string? name);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern nint LoadImage(nint instance,string name,uint type,int width,int height,uint flags);
	[DllImport("user32.dll")]private static extern int GetSystemMetrics(int index);
	[DllImport("user32.dll")]private static extern bool DestroyIcon(nint icon);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern nint LoadIcon(nint instance,nint id);
	[DllImport("shell32.dll",EntryPoint="Shell_NotifyIconW",CharSet=CharSet.Unicode,SetLastError=true)]private static extern bool ShellNotifyIcon(uint operation,ref NotifyData data);
	[DllImport("wtsapi32.dll",SetLastError=true)]private static extern bool WTSRegisterSessionNotification(nint h,uint flags);
	[DllImport("wtsapi32.dll")]private static extern bool WTSUnRegisterSessionNotification(nint h);
	[DllImport("user32.dll")]private static extern nint CreatePopupMenu();
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern bool AppendMenu(nint h,uint flags,nuint id,string text);
	[DllImport("user32.dll")]private static extern bool GetCursorPos(out Point point);
	[DllImport("user32.dll")]private static extern bool SetForegroundWindow(nint h);
	[DllImport("user32.dll")]private static extern uint TrackPopupMenu(nint h,uint flags,int x,int y,int reserved,nint owner,nint rect);
	[DllImport("user32.dll")]private static extern bool DestroyMenu(nint h);
	[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern bool PostMessage(nint h,uint m,nuint w,nint l);
}

/// <summary>
/// Turns power and session values into changed(kind, restored) calls. Session values 6–7 set locked
/// and 2 or 4 set disconnected; 1 or 3 clear disconnected and 8 clears locked, and kind 2 is
/// reported restored only when the other flag is clear. For example, 7, then 2, then 1 gives no
/// restore until 8 arrives.
/// </summary>
internal sealed class WorkspaceNotifications(Action<byte,bool> changed)
{
	private bool locked, disconnected;
	/// <summary>
	/// Value 4 reports kind 1 unavailable, 7 reports it restored, 6 reports kind 4 unavailable;
	/// other values are ignored.
	/// </summary>
	public void Power(ulong value)
	{
		if(value==4) changed(1,false);
		else if(value==7) changed(1,true);
		else if(value==6) changed(4,false);
	}
	public void Session(ulong value)
	{
		if(value is 2 or 4)
		{
			disconnected=true;changed(2,false);
		}
		else if(value is >=6 and <=7)
		{
			locked=true;changed(2,false);
		}
		else if(value is 1 or 3)
		{
			disconnected=false;if(!locked)changed(2,true);
		}
		else if(value==8)
		{
			locked=false;if(!disconnected)changed(2,true);
		}
	}
}
