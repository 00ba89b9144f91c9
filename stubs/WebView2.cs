// Stand-in for Microsoft's WebView2 control, whose Edge runtime and user32 calls don't exist off Windows.
// It is no browser: it fetches a page with plain HTTP and shows its text, with no script engine, so that
// MainForm's code runs. Only what MainForm uses is here; builds on Windows take the real package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
  /// <summary>
  /// CreateAsync in this stub never throws WebView2RuntimeNotFoundException. With the real control,
  /// CreateAsync throws it when no Edge WebView2 runtime is installed.
  /// </summary>
  public class WebView2RuntimeNotFoundException : Exception {}
  public class CoreWebView2EnvironmentOptions { public string AdditionalBrowserArguments{get;set;} public string Language{get;set;} }
  public class CoreWebView2ControllerOptions { public string ScriptLocale{get;set;} }
  public class CoreWebView2Environment {
    /// <summary>
    /// The browser folder, user data folder and options are ignored in this stub. The real
    /// environment uses them to start its browser process.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,string userDataFolder,CoreWebView2EnvironmentOptions options){ return Task.FromResult(new CoreWebView2Environment()); }
    public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions(){ return new CoreWebView2ControllerOptions(); }
  }
  public enum CoreWebView2WebResourceContext { All }
  public enum CoreWebView2PermissionState { Default, Allow, Deny }
  public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
  public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
  public class CoreWebView2Settings {
    /// <summary>
    /// These are plain fields, and setting them changes nothing in this stub. The real settings are
    /// properties that switch these browser features on or off.
    /// </summary>
    public bool AreDevToolsEnabled=true, AreBrowserAcceleratorKeysEnabled=true, IsStatusBarEnabled=true, AreHostObjectsAllowed=true,
      IsPasswordAutosaveEnabled, IsGeneralAutofillEnabled=true, IsSwipeNavigationEnabled=true, IsBuiltInErrorPageEnabled=true, IsWebMessageEnabled=true;
  }
  public class CoreWebView2HttpRequestHeaders { internal readonly WebHeaderCollection All=new WebHeaderCollection(); public void SetHeader(string name,string value){ All[name]=value; } }
  public class CoreWebView2WebResourceRequest { public string Uri{get;internal set;} public CoreWebView2HttpRequestHeaders Headers{get;}=new CoreWebView2HttpRequestHeaders(); }
  public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request{get;internal set;} }
  public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri{get;internal set;} public bool Cancel{get;set;} }
  public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess{get;internal set;} }
  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri{get;internal set;} public bool Handled{get;set;} }
  public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State{get;set;} }
  public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind{get;internal set;} }
  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source{get;internal set;} public string WebMessageAsJson{get;internal set;} }

  public class CoreWebView2 {
    readonly Control view; readonly List<string> filters=new List<string>();
    internal CoreWebView2(Control v){ view=v; }
    public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
    public string Source{get;private set;}="about:blank";
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    /// <summary>
    /// FrameNavigationStarting, NewWindowRequested, PermissionRequested, ProcessFailed and
    /// WebMessageReceived are never raised in this stub. The real control raises them from the page
    /// and its processes.
    /// </summary>
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting, FrameNavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public void AddWebResourceRequestedFilter(string uri,CoreWebView2WebResourceContext context){ filters.Add(uri); }

    // Called on the UI thread; the fetch runs on a worker and the completion comes back to the UI thread.
    public void Navigate(string uri){
      var start=new CoreWebView2NavigationStartingEventArgs{Uri=uri};
      NavigationStarting?.Invoke(this,start);
      if(start.Cancel) return;
      var req=new CoreWebView2WebResourceRequest{Uri=uri};
      if(filters.Exists(f=>f.EndsWith("*")?uri.StartsWith(f.Substring(0,f.Length-1),StringComparison.Ordinal):uri==f))
        WebResourceRequested?.Invoke(this,new CoreWebView2WebResourceRequestedEventArgs{Request=req});
      Task.Run(()=>Fetch(req)).ContinueWith(t=>view.BeginInvoke((Action)(()=>{
        Source=uri; view.Text=t.Result.Value;
        NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs{IsSuccess=t.Result.Key/100==2});
      })));
    }
    static KeyValuePair<int,string> Fetch(CoreWebView2WebResourceRequest r){
      try{
        var req=(HttpWebRequest)WebRequest.Create(r.Uri); req.Proxy=null; req.Headers.Add(r.Headers.All);
        HttpWebResponse resp;
        try{ resp=(HttpWebResponse)req.GetResponse(); }catch(WebException we){ resp=we.Response as HttpWebResponse; if(resp==null) throw; }
        using(resp) using(var sr=new StreamReader(resp.GetResponseStream()))
          return new KeyValuePair<int,string>((int)resp.StatusCode,Regex.Replace(sr.ReadToEnd(),"<[^>]*>"," ").Trim());
      }catch(Exception e){ return new KeyValuePair<int,string>(0,e.Message); }
    }
    public void Reload(){ Navigate(Source); }
    /// <summary>
    /// The real method posts the message to the page's script. This stub appends the JSON to the
    /// control's text.
    /// </summary>
    public void PostWebMessageAsJson(string json){ view.Text+=Environment.NewLine+json; }
    /// <summary>
    /// No script runs in this stub: the result is always "null". The real method runs the
    /// JavaScript and returns its result as JSON.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script){ return Task.FromResult("null"); }
    public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat format,Stream stream){
      using(var bmp=new Bitmap(Math.Max(1,view.Width),Math.Max(1,view.Height))){
        view.DrawToBitmap(bmp,new Rectangle(Point.Empty,bmp.Size));
        bmp.Save(stream,format==CoreWebView2CapturePreviewImageFormat.Png?ImageFormat.Png:ImageFormat.Jpeg);
      }
      return Task.CompletedTask;
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  using Microsoft.Web.WebView2.Core;
  public class WebView2 : Control {
    public Color DefaultBackgroundColor { get{ return BackColor; } set{ BackColor=value; } }
    public CoreWebView2 CoreWebView2 { get; private set; }
    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment,CoreWebView2ControllerOptions controllerOptions){
      if(CoreWebView2==null) CoreWebView2=new CoreWebView2(this);
      return Task.CompletedTask;
    }
    protected override void OnTextChanged(EventArgs e){ base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e){ TextRenderer.DrawText(e.Graphics,Text,Font,ClientRectangle,ForeColor,TextFormatFlags.WordBreak); }
  }
}
