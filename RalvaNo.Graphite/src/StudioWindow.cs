namespace RalvaNo.Graphite;
using System; using System.Runtime.InteropServices; using System.Windows; using System.Windows.Interop; using System.Windows.Media; using System.Windows.Shell; using System.Windows.Threading;
class StudioWindow:Window{
 readonly StudioView view;
 /// <summary>
 /// The demo's own window: the design size 1486×1058 within the work area, and at least the size at which ApplyScale's floor of 0.64 still fits.
 /// </summary>
 public StudioWindow(){new LiveChrome(this,true);Title="RalvaNo · Camry 80";MinWidth=1486*.64;MinHeight=1058*.64;Rect area=SystemParameters.WorkArea;Width=Math.Min(1486,area.Width);Height=Math.Min(1058,area.Height);WindowStartupLocation=WindowStartupLocation.CenterScreen;Content=view=new StudioView(this);}
 /// <summary>
 /// Runs the dispatcher for 300 ms, so layout, rendering and an animation of up to that length started just before are done.
 /// </summary>
 public static void Pump(){DateTime until=DateTime.UtcNow.AddMilliseconds(300);do{DispatcherFrame frame=new DispatcherFrame();Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle,new Action(delegate{frame.Continue=false;}));Dispatcher.PushFrame(frame);}while(DateTime.UtcNow<until);}
 /// <summary>
 /// Checks the view at the minimum size and maximized, where the window must also lie within the work area, clear of the taskbar; then restores the window.
 /// </summary>
 public void TestBounds(){WindowState=WindowState.Normal;Width=MinWidth;Height=MinHeight;Pump();view.CheckBounds();
  WindowState=WindowState.Maximized;Pump();view.CheckBounds();
  Rect area=SystemParameters.WorkArea;Point p=PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(PointToScreen(new Point()));
  if(p.X<area.Left-1||p.Y<area.Top-1||p.X+ActualWidth>area.Right+1||p.Y+ActualHeight>area.Bottom+1)throw new Exception("Maximized window outside work area");
  WindowState=WindowState.Normal;Pump();}
 [STAThread]static int Main(string[] args){
  try{Application app=new Application();StudioWindow window=new StudioWindow();
   if(Array.IndexOf(args,"--self-test")>=0)window.ContentRendered+=delegate{window.view.SelfTest();window.Close();};
   return app.Run(window);}
  catch(Exception error){Console.Error.WriteLine(error);return 1;}
 }
}
class LiveChrome{
 [StructLayout(LayoutKind.Sequential)]struct MinMaxInfo{public int ReservedX,ReservedY,MaxSizeX,MaxSizeY,MaxPositionX,MaxPositionY,MinTrackX,MinTrackY,MaxTrackX,MaxTrackY;}
 [StructLayout(LayoutKind.Sequential)]struct MonitorInfo{public int Size,Left,Top,Right,Bottom,WorkLeft,WorkTop,WorkRight,WorkBottom,Flags;}
 [DllImport("user32.dll")]static extern IntPtr MonitorFromWindow(IntPtr window,int flags);
 [DllImport("user32.dll")]static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
 /// <summary>
 /// No system frame, since the view draws its own caption bar; the edges still resize the window. transparent lets the view's rounded corners show.
 /// </summary>
 public LiveChrome(Window window,bool transparent){window.WindowStyle=WindowStyle.None;window.ResizeMode=ResizeMode.CanResize;if(transparent){window.AllowsTransparency=true;window.Background=Brushes.Transparent;}
  WindowChrome.SetWindowChrome(window,new WindowChrome{CaptionHeight=0,GlassFrameThickness=new Thickness(0),ResizeBorderThickness=new Thickness(6),CornerRadius=new CornerRadius(0),UseAeroCaptionButtons=false});
  window.SourceInitialized+=delegate{HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(MaximizeToWorkArea);};}
 /// <summary>
 /// WM_GETMINMAXINFO: a maximized window takes the work area of its nearest monitor instead of the whole screen. The message is left unhandled, so WPF still applies the minimum size.
 /// </summary>
 static IntPtr MaximizeToWorkArea(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,ref bool handled){if(message!=0x24)return IntPtr.Zero;MonitorInfo m=new MonitorInfo{Size=Marshal.SizeOf(typeof(MonitorInfo))};if(!GetMonitorInfo(MonitorFromWindow(hwnd,2),ref m))return IntPtr.Zero;
  MinMaxInfo info=(MinMaxInfo)Marshal.PtrToStructure(lParam,typeof(MinMaxInfo));info.MaxPositionX=m.WorkLeft-m.Left;info.MaxPositionY=m.WorkTop-m.Top;info.MaxSizeX=m.WorkRight-m.WorkLeft;info.MaxSizeY=m.WorkBottom-m.WorkTop;Marshal.StructureToPtr(info,lParam,true);return IntPtr.Zero;}
}
