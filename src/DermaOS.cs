/*
 * Launches a local Python web service and shows a branded boot screen while it starts.
 * AppPaths.Resolve works out the install layout and reads an optional JSON config, and Log appends
 * to a size-capped file once FilePath is set. LocalService picks a free loopback port and a random
 * token and passes both to the interpreter through its environment. It then puts the process in a
 * kill-on-close job, polls a status endpoint until the service is ready, and on stop asks it to
 * shut down before forcing an exit. When the data folder has no database, FirstRun offers to
 * import an earlier data folder through a staging copy that is checked before it is moved in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DermaOS {
  static class Brand {
    public const string Credit="Developed by Dr. Sam Carter";
    public static readonly Color Indigo=Color.FromArgb(49,46,129);
    public static readonly Color Violet=Color.FromArgb(124,58,237);
    public static readonly Color Turquoise=Color.FromArgb(45,212,191);
    public static readonly Color RoseGold=Color.FromArgb(231,183,163);
  }

  sealed class AppPaths {
    public string ExeDir, AppDir, Python, ServerPy, DataDir, LogDir, WebViewData, ConfigFile;
    public string UpdateManifestUrl="";
    public List<string> UpdateHosts=new List<string>{"www.clinic-updates.example","clinic-updates.example"};
    public bool AllowUnsignedUpdates;
    /// <summary>
    /// AppDir is the app subfolder when it holds server.py, else the exe folder itself; the
    /// runtime, script, config and default data paths are all built from AppDir.
    /// </summary>
    public static AppPaths Resolve(){
      var p=new AppPaths();
      p.ExeDir=AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
      p.AppDir=Path.Combine(p.ExeDir,"app");
      if(!File.Exists(Path.Combine(p.AppDir,"server.py")))p.AppDir=p.ExeDir; // loose layout
      p.Python=Path.Combine(p.AppDir,"runtime","python.exe");
      p.ServerPy=Path.Combine(p.AppDir,"server.py");
      p.ConfigFile=Path.Combine(p.AppDir,"dermaos.config.json");
      p.DataDir=Path.Combine(p.AppDir,"data");
      // A config value overrides its default only when present with the expected JSON type; a read
      // or parse failure is logged, and any values set before the failure stay.
      try{ if(File.Exists(p.ConfigFile)){
        var cfg=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(File.ReadAllText(p.ConfigFile,Encoding.UTF8));
        object v;
        // An empty data_dir string is ignored and keeps the default data folder.
        if(cfg.TryGetValue("data_dir",out v) && v is string && ((string)v).Length>0) p.DataDir=(string)v;
        if(cfg.TryGetValue("update_manifest_url",out v) && v is string) p.UpdateManifestUrl=(string)v;
        if(cfg.TryGetValue("allow_unsigned_updates",out v) && v is bool) p.AllowUnsignedUpdates=(bool)v;
        // A host list in the config replaces the defaults rather than adding to them, with each
        // entry lowercased.
        if(cfg.TryGetValue("update_allowed_hosts",out v) && v is System.Collections.ArrayList){ p.UpdateHosts.Clear(); foreach(object h in (System.Collections.ArrayList)v) p.UpdateHosts.Add(Convert.ToString(h).ToLowerInvariant()); }
      } }catch(Exception e){ Log.Write("config read failed: "+e.Message); }
      // WebView2 state and logs live under the per-user local application data folder, apart from
      // the install and data folders.
      string state=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TELBEZO VELNEVO","DermaOS");
      p.WebViewData=Path.Combine(state,"WebView2");
      p.LogDir=Path.Combine(state,"logs");
      return p;
    }
  }

  static class Log {
    static readonly object Gate=new object(); public static string FilePath;
    /// <summary>
    /// Writes are serialized by a lock and never throw: with no FilePath the message is dropped,
    /// and any IO error is swallowed.
    /// </summary>
    public static void Write(string msg){
      try{ lock(Gate){
        if(FilePath==null)return;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        var fi=new FileInfo(FilePath);
        // Past 2 MiB the log is rotated: the current file overwrites the single .1 copy and a
        // fresh file starts, so at most two files remain.
        if(fi.Exists && fi.Length>2*1024*1024){ File.Copy(FilePath,FilePath+".1",true); File.Delete(FilePath); }
        File.AppendAllText(FilePath,DateTime.Now.ToString("s")+" "+msg+Environment.NewLine,Encoding.UTF8);
      }}catch{}
    }
  }

  // Kill-on-close job so a force-killed DermaOS.exe can never leave python behind.
  static class Job {
    /// <summary>
    /// One job is created on the first Attach and reused for every later process; its kill-on-close
    /// flag ends member processes once the last job handle closes.
    /// </summary>
    static IntPtr handle=IntPtr.Zero;
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr a,string name);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr job,int cls,IntPtr info,uint len);
    [DllImport("kernel32.dll")] static extern bool AssignProcessToJobObject(IntPtr job,IntPtr proc);
    [StructLayout(LayoutKind.Sequential)] struct BASIC { public long PerProcessUserTimeLimit,PerJobUserTimeLimit; public uint LimitFlags; public UIntPtr MinimumWorkingSetSize,MaximumWorkingSetSize; public uint ActiveProcessLimit; public UIntPtr Affinity; public uint PriorityClass,SchedulingClass; }
    [StructLayout(LayoutKind.Sequential)] struct IO { public ulong ReadOperationCount,WriteOperationCount,OtherOperationCount,ReadTransferCount,WriteTransferCount,OtherTransferCount; }
    /// <summary>
    /// EXT follows the extended limit layout that information class 9 takes; only the limit flags
    /// are filled in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct EXT { public BASIC Basic; public IO Io; public UIntPtr ProcMem,JobMem,PeakProc,PeakJob; }
    public static void Attach(Process p){
      if(handle==IntPtr.Zero){
        handle=CreateJobObject(IntPtr.Zero,null);
        var ext=new EXT(); ext.Basic.LimitFlags=0x2000; // kill on job close
        int len=Marshal.SizeOf(typeof(EXT));
        IntPtr buf=Marshal.AllocHGlobal(len); Marshal.StructureToPtr(ext,buf,false);
        SetInformationJobObject(handle,9,buf,(uint)len);
        Marshal.FreeHGlobal(buf);
      }
      AssignProcessToJobObject(handle,p.Handle);
    }
  }

  /// <summary>
  /// Holds one Python server process at a time; each Start replaces proc and draws a new Port and
  /// Token.
  /// </summary>
  sealed class LocalService {
    readonly AppPaths paths; Process proc; public int Port; public string Token; public volatile bool Stopping;
    public event Action<int> Crashed; public string LastStderr="";
    public LocalService(AppPaths p){ paths=p; }
    public string Origin { get { return "http://127.0.0.1:"+Port; } }
    public bool Running { get { return proc!=null && !proc.HasExited; } }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port, which is released at once so the
    /// child can bind it.
    /// </summary>
    static int FreePort(){ var l=new TcpListener(IPAddress.Loopback,0); l.Start(); int p=((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    public void Start(){
      Stopping=false;
      Port=FreePort();
      // The 32 random bytes become 64 lowercase hex characters, e.g. bytes 0A FF give "0aff".
      var tokb=new byte[32]; using(var r=RandomNumberGenerator.Create()) r.GetBytes(tokb);
      Token=BitConverter.ToString(tokb).Replace("-","").ToLowerInvariant();
      // -I runs Python in isolated mode and -B stops bytecode files being written; port and token
      // reach the server only through environment variables.
      var psi=new ProcessStartInfo(paths.Python, "-I -B \""+paths.ServerPy+"\"");
      psi.WorkingDirectory=paths.AppDir; psi.UseShellExecute=false; psi.CreateNoWindow=true;
      psi.RedirectStandardOutput=true; psi.RedirectStandardError=true;
      psi.EnvironmentVariables["DERMAOS_PORT"]=Port.ToString();
      psi.EnvironmentVariables["DERMAOS_LAUNCH_TOKEN"]=Token;
      psi.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";
      proc=new Process(); proc.StartInfo=psi; proc.EnableRaisingEvents=true;
      // Both pipes are redirected and drained so the child cannot block on a full pipe; only the
      // latest stderr line is kept, in LastStderr.
      proc.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) LastStderr=e.Data; };
      proc.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){};
      // The handler reads its exit code from mine, the Process it was attached to, so a late exit
      // of an earlier process never reads a newer proc.
      var mine=proc;
      proc.Exited+=delegate(object s,EventArgs e){
        int code=-1; try{ code=mine.ExitCode; }catch{}
        Log.Write("service exited code="+code+(Stopping?" (requested)":" (UNEXPECTED)"));
        // Crashed fires only for exits Stop did not ask for, and it runs on a thread-pool thread,
        // so subscribers must marshal to the UI themselves.
        if(!Stopping && Crashed!=null) Crashed(code);
      };
      // The async line readers need a started process; if the job attach fails, that is only
      // logged and the service keeps running.
      proc.Start(); proc.BeginErrorReadLine(); proc.BeginOutputReadLine();
      try{ Job.Attach(proc); }catch(Exception e){ Log.Write("job attach failed: "+e.Message); }
      Log.Write("service started pid="+proc.Id+" port="+Port);
    }

    /// <summary>
    /// Returns 0 when ready, -1 on timeout, or the exit code if the process quit first, with a
    /// clean exit code 0 reported as 1 so it never reads as ready.
    /// </summary>
    public int WaitReady(int seconds){
      var until=DateTime.UtcNow.AddSeconds(seconds);
      while(DateTime.UtcNow<until){
        if(proc.HasExited) return proc.ExitCode==0?1:proc.ExitCode;
        // Any failed probe or status other than 200 means keep waiting; each probe may take up to
        // 2 s, then 150 ms pass before the next.
        try{ var r=Request("GET","/api/auth/status",null,2000); if(r.Key==200) return 0; }catch{}
        Thread.Sleep(150);
      }
      return -1;
    }

    // Local-only HTTP helper used for the boot probe and graceful shutdown.
    public KeyValuePair<int,string> Request(string method,string path,string json,int timeoutMs){
      var req=(HttpWebRequest)WebRequest.Create(Origin+path);
      // Proxy is cleared so loopback calls never go through a system proxy, and every call carries
      // the launch token header.
      req.Method=method; req.Timeout=timeoutMs; req.ReadWriteTimeout=timeoutMs; req.Proxy=null;
      req.Headers["X-DermaOS-Launch"]=Token;
      if(json!=null){
        var body=Encoding.UTF8.GetBytes(json);
        req.ContentType="application/json"; req.ContentLength=body.Length;
        using(var s=req.GetRequestStream()) s.Write(body,0,body.Length);
      }
      HttpWebResponse resp;
      // Error statuses such as 401 or 500 arrive as a WebException with a response and are
      // returned as status and body; only failures with no response are rethrown.
      try{ resp=(HttpWebResponse)req.GetResponse(); }
      catch(WebException we){ resp=we.Response as HttpWebResponse; if(resp==null) throw; }
      using(resp) using(var sr=new StreamReader(resp.GetResponseStream(),Encoding.UTF8))
        return new KeyValuePair<int,string>((int)resp.StatusCode,sr.ReadToEnd());
    }

    /// <summary>
    /// Stopping is set first so the Exited handler logs a requested exit and skips Crashed. Returns
    /// 0 if never started, the exit code after a clean stop, or -1 after a kill.
    /// </summary>
    public int Stop(int graceSeconds){
      Stopping=true;
      if(proc==null) return 0;
      try{ if(!proc.HasExited) Request("POST","/api/system/shutdown","{}",5000); }
      catch(Exception e){ Log.Write("shutdown request failed: "+e.Message); }
      // For example, Stop(10) waits up to 10 s after the shutdown request, then kills the process
      // and waits up to 5 s more.
      if(!proc.WaitForExit(graceSeconds*1000)){
        Log.Write("service did not stop in time — terminating");
        try{ proc.Kill(); }catch{}
        proc.WaitForExit(5000);
        return -1;
      }
      return proc.ExitCode;
    }
  }

  static class AppIcon {
    static Icon cached;
    /// <summary>
    /// The embedded icon is loaded once, with the stock application icon as the fallback, so Get
    /// never returns null.
    /// </summary>
    public static Icon Get(){
      if(cached==null){
        try{
          using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("DermaOS.app.ico"))
            if(s!=null) cached=new Icon(s);
        }catch(Exception e){ Log.Write("icon load failed: "+e.Message); }
        if(cached==null) cached=SystemIcons.Application;
      }
      return cached;
    }
  }

  // Co-branded boot screen: logo + identity + credit + status + animated progress.
  sealed class SplashForm : Form {
    readonly Image logo;
    string status="";
    public SplashForm(){
      FormBorderStyle=FormBorderStyle.None; StartPosition=FormStartPosition.CenterScreen;
      ShowInTaskbar=true; Text="TELBEZO DermaOS"; DoubleBuffered=true;
      Icon=AppIcon.Get();
      var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("DermaOS.logo.png");
      // The logo is copied into its own bitmap, as an image read from a stream needs that stream open.
      if(s!=null) using(s) using(var img=Image.FromStream(s)) logo=new Bitmap(img);
      // Repainting every 40 ms drives the progress bar animation, until the splash is disposed.
      var t=new System.Windows.Forms.Timer(); t.Interval=40; t.Tick+=delegate{ Invalidate(); }; t.Start();
      Disposed+=delegate{ t.Dispose(); };
    }
    /// <summary>
    /// Callable from any thread: off the UI thread it reposts itself with BeginInvoke.
    /// </summary>
    public void SetStatus(string s){ if(InvokeRequired){BeginInvoke(new Action<string>(SetStatus),s);return;} status=s; Invalidate(); }
    protected override void OnPaint(PaintEventArgs e){
      // Drawing uses 640 by 340 units at 96 DPI, scaled to the screen; at 144 DPI the scale is 1.5
      // and the client area becomes 960 by 510.
      var g=e.Graphics; float scale=g.DpiX/96f; int wP=640,hP=340;
      // Resizing here triggers another paint, but once the width matches the check stops further
      // resizes.
      if(ClientSize.Width!=(int)(wP*scale)){ ClientSize=new Size((int)(wP*scale),(int)(hP*scale)); CenterToScreen(); }
      g.ScaleTransform(scale,scale);
      var r=new Rectangle(0,0,wP,hP);
      g.SmoothingMode=SmoothingMode.AntiAlias; g.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;
      using(var bg=new LinearGradientBrush(r,Brand.Indigo,Brand.Violet,35f)) g.FillRectangle(bg,r);
      using(var glow=new SolidBrush(Color.FromArgb(28,Brand.Turquoise))) g.FillEllipse(glow,-120,200,520,420);
      if(logo!=null) g.DrawImage(logo,40,70,150,150);
      using(var tf=new Font("Segoe UI Semibold",34f,FontStyle.Bold,GraphicsUnit.Pixel))
      using(var sf=new Font("Segoe UI",15f,GraphicsUnit.Pixel))
      using(var cf=new Font("Segoe UI",12.5f,GraphicsUnit.Pixel))
      using(var turq=new SolidBrush(Brand.Turquoise))
      using(var rose=new SolidBrush(Brand.RoseGold))
      using(var warm=new SolidBrush(Color.FromArgb(230,Color.White))) {
        g.DrawString("TELBEZO DermaOS",tf,Brushes.White,205f,92f);
        g.DrawString("The Intelligent Dermatology & Aesthetic Clinic Platform",cf,warm,209f,140f);
        g.DrawString("TELBEZO VELNEVO",sf,turq,209f,166f);
        g.DrawString(Brand.Credit,cf,rose,209f,192f);
        g.DrawString(status,cf,warm,40f,282f);
        g.DrawString("v"+BuildInfo.Version,cf,warm,wP-90f,282f);
      }
      int bw=wP-80,bx=40,by=308;
      using(var track=new SolidBrush(Color.FromArgb(50,Color.White))) g.FillRectangle(track,bx,by,bw,4);
      // With bw=560 the segment is 140 wide and pos runs from -140 to 559, one step per 6 ms. At
      // pos=-50 the bar spans x 40 to 130, and at pos=500 it spans x 540 to 600, clipped to the
      // track.
      int seg=bw/4, pos=(Environment.TickCount/6)%(bw+seg)-seg;
      using(var bar=new SolidBrush(Brand.Turquoise)) g.FillRectangle(bar,Math.Max(bx,bx+pos),by,Math.Min(bx+pos+seg,bx+bw)-Math.Max(bx,bx+pos),4);
    }
  }

  static class FirstRun {
    /// <summary>
    /// Returns false only when the first prompt is cancelled; No, closing the folder picker, a
    /// finished import and a failed import all return true.
    /// </summary>
    public static bool Run(AppPaths paths){
      string dbOld=Path.Combine(paths.DataDir,"dermaos.db");
      if(File.Exists(dbOld)) return true; // returning user — nothing to do
      var ask=MessageBox.Show(
        "مرحبًا بك في TELBEZO DermaOS\n\nهل تريد استيراد بيانات عيادتك من إصدار سابق (المجلد المحمول v1.0)؟\n"+
        "Welcome to TELBEZO DermaOS.\nImport your clinic data from a previous portable DermaOS folder?\n\n"+
        "Yes = import (files are copied, the old folder is not changed)\n"+
        "No = start a new clinic database",
        "TELBEZO DermaOS",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);
      if(ask==DialogResult.Cancel) return false;
      if(ask==DialogResult.No) return true;
      while(true){
        using(var fd=new FolderBrowserDialog()){
          fd.Description="اختر مجلد DermaOS القديم (الذي يحتوي data) / Select the old DermaOS folder";
          if(fd.ShowDialog()!=DialogResult.OK) return true;
          string src=fd.SelectedPath;
          // The old install folder or its data subfolder may be picked; if the picked folder has
          // data\dermaos.db, src moves into data.
          if(File.Exists(Path.Combine(src,"data","dermaos.db"))) src=Path.Combine(src,"data");
          if(!File.Exists(Path.Combine(src,"dermaos.db"))){
            MessageBox.Show("لم يتم العثور على dermaos.db في هذا المجلد / dermaos.db not found there.","TELBEZO DermaOS");
            // The picker is shown again until a folder holding dermaos.db is chosen or the picker
            // is closed.
            continue;
          }
          try{
            ImportData(src,paths.DataDir);
            MessageBox.Show("تم استيراد البيانات بنجاح / Data imported successfully.\n"+paths.DataDir,"TELBEZO DermaOS");
            return true;
          }catch(Exception e){
            Log.Write("import failed: "+e);
            MessageBox.Show("فشل الاستيراد — لم يتغير شيء / Import failed — nothing was changed:\n"+e.Message,"TELBEZO DermaOS",MessageBoxButtons.OK,MessageBoxIcon.Error);
            return true;
          }
        }
      }
    }
    static string Sha256(string file){
      using(var fs=File.OpenRead(file)) using(var sh=SHA256.Create())
        return BitConverter.ToString(sh.ComputeHash(fs));
    }
    public static void ImportData(string src,string dst){
      // Validate before touching anything.
      var hdr=new byte[16]; using(var fs=File.OpenRead(Path.Combine(src,"dermaos.db"))) fs.Read(hdr,0,16);
      // The first 15 bytes must spell SQLite format 3; a shorter file leaves zero bytes in hdr and
      // fails this test.
      if(Encoding.ASCII.GetString(hdr,0,15)!="SQLite format 3")
        throw new InvalidDataException("not a SQLite database");
      // Staging is a sibling of the target named with a timestamp, so the later moves stay on one
      // volume.
      string staging=dst+".import-"+DateTime.Now.ToString("yyyyMMddHHmmss");
      Directory.CreateDirectory(staging);
      try{
        File.Copy(Path.Combine(src,"dermaos.db"),Path.Combine(staging,"dermaos.db"));
        // The database copy is checked by SHA-256; photos and backups are checked only by length.
        if(Sha256(Path.Combine(src,"dermaos.db"))!=Sha256(Path.Combine(staging,"dermaos.db")))
          throw new IOException("database copy verification failed");
        // photos/ and backups/ are copied file by file.
        foreach(var dir in new[]{"photos","backups"}){
          string s=Path.Combine(src,dir); if(!Directory.Exists(s)) continue;
          foreach(var f in Directory.GetFiles(s,"*",SearchOption.AllDirectories)){
            // The relative path keeps the subfolders: under photos, a file a\1.jpg is copied to
            // staging\photos\a\1.jpg.
            string rel=f.Substring(s.Length).TrimStart('\\',Path.DirectorySeparatorChar);
            string to=Path.Combine(staging,dir,rel);
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(f,to);
            if(new FileInfo(f).Length!=new FileInfo(to).Length) throw new IOException("copy failed: "+rel);
          }
        }
        Directory.CreateDirectory(dst);
        // A folder already in the target is replaced only when empty, so existing photos or
        // backups are never merged or overwritten; all are checked before the first move.
        foreach(var entry in Directory.GetDirectories(staging)){ string dest=Path.Combine(dst,Path.GetFileName(entry)); if(Directory.Exists(dest) && Directory.GetFileSystemEntries(dest).Length>0) throw new IOException("target folder not empty: "+dest); }
        // File.Move throws if dermaos.db already exists in the target; Run imports only when it is
        // absent.
        foreach(var entry in Directory.GetFileSystemEntries(staging)){
          string dest=Path.Combine(dst,Path.GetFileName(entry));
          if(Directory.Exists(entry)){
            if(Directory.Exists(dest)){
              // A non-recursive delete removes only the empty folder found by the check above.
              Directory.Delete(dest);
            }
            Directory.Move(entry,dest);
          } else File.Move(entry,dest);
        }
        Directory.Delete(staging,true);
        Log.Write("imported v1.0 data from "+src);
      }catch{
        // On any failure only staging is removed.
        try{ Directory.Delete(staging,true); }catch{}
        throw;
      }
    }
  }
}
