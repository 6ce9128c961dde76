// Stand-in for Microsoft.Web.WebView2 (Core and WinForms), whose runtime exists only on Windows: only the members that
// Hermes.cs calls, under their real names. The work goes to Debian's Chromium over the DevTools protocol: one headless
// browser for each environment, a browser context for each profile name, a page for each control, shown by screencast.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Json = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core {
public enum CoreWebView2TrackingPreventionLevel { None, Basic, Balanced, Strict }
/// <summary>
/// Nothing here reads these flags, so accelerator keys, zoom and password autosave keep Chromium's
/// own behavior. WebView2 applies each of these settings to the page.
/// </summary>
public class CoreWebView2Settings { public bool AreBrowserAcceleratorKeysEnabled, IsZoomControlEnabled, IsPasswordAutosaveEnabled; }
/// <summary>
/// The level is stored and never read, so no tracking prevention is applied. WebView2 applies the
/// level to the profile.
/// </summary>
public class CoreWebView2Profile { public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel; }
/// <summary>
/// IsInPrivateModeEnabled is never read, so tabs with the same ProfileName share one browser
/// context whatever the flag says. In WebView2 the flag opens an InPrivate session.
/// </summary>
public class CoreWebView2ControllerOptions { public string ProfileName; public bool IsInPrivateModeEnabled; }
public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri; public bool Cancel; }
/// <summary>
/// WebErrorStatus is a string here, either Chromium's error text or "HTTP" with the status.
/// WebView2 gives a CoreWebView2WebErrorStatus enum value instead.
/// </summary>
public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess; public int HttpStatusCode; public string WebErrorStatus; }
public class CoreWebView2SourceChangedEventArgs : EventArgs { }
/// <summary>
/// Handled is never read, because the environment closes every target that has an opener as soon as
/// it appears. WebView2 opens a popup window when Handled stays false.
/// </summary>
public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri; public bool Handled; }
public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source, WebMessageAsJson; public string TryGetWebMessageAsString() => CoreWebView2Environment.json.Deserialize<string>(WebMessageAsJson); }
public class CoreWebView2WebResourceRequest { public string Method; }
public class CoreWebView2WebResourceResponse { public int StatusCode; }
public class CoreWebView2WebResourceResponseReceivedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request; public CoreWebView2WebResourceResponse Response; }

public class CoreWebView2Environment {
 internal static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
 readonly ClientWebSocket socket = new ClientWebSocket(); readonly SemaphoreSlim sending = new SemaphoreSlim(1); int next, port;
 readonly Dictionary<int, TaskCompletionSource<Json>> calls = new Dictionary<int, TaskCompletionSource<Json>>(); readonly Dictionary<string, Task<object>> contexts = new Dictionary<string, Task<object>>(); readonly Dictionary<string, CoreWebView2> pages = new Dictionary<string, CoreWebView2>();
 /// <summary>
 /// browserFolder is never read, and the browser is always the chromium found on the path. WebView2
 /// uses the runtime in that folder, or the installed one when the folder is null.
 /// </summary>
 public static async Task<CoreWebView2Environment> CreateAsync(string browserFolder, string userDataFolder){var e=new CoreWebView2Environment();Directory.CreateDirectory(userDataFolder);var file=Path.Combine(userDataFolder,"DevToolsActivePort");File.Delete(file);
  var chromium=Process.Start(new ProcessStartInfo("chromium","--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-back-forward-cache --remote-debugging-port=0 \"--user-data-dir="+userDataFolder+"\" "+Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")){UseShellExecute=false});
  AppDomain.CurrentDomain.ProcessExit+=(s,a)=>{try{chromium.Kill();}catch{}};
  string[] lines;while(!File.Exists(file)||(lines=File.ReadAllLines(file)).Length<2){if(chromium.HasExited)throw new Exception("Chromium no pudo iniciarse");await Task.Delay(100);}
  e.port=int.Parse(lines[0]);await e.socket.ConnectAsync(new Uri("ws://127.0.0.1:"+e.port+lines[1]),CancellationToken.None);e.Receive();await e.Send(null,"Target.setDiscoverTargets",new{discover=true});return e;}
 public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() => new CoreWebView2ControllerOptions();
 internal async Task<Json> Send(string session,string method,object args=null){var id=++next;var t=new TaskCompletionSource<Json>(TaskCreationOptions.RunContinuationsAsynchronously);calls[id]=t;
  var m=new Json{{"id",id},{"method",method},{"params",args??new{}}};if(session!=null)m["sessionId"]=session;var b=Encoding.UTF8.GetBytes(json.Serialize(m));
  await sending.WaitAsync();try{await socket.SendAsync(new ArraySegment<byte>(b),WebSocketMessageType.Text,true,CancellationToken.None);}finally{sending.Release();}return await t.Task;}
 async void Receive(){var buffer=new byte[1<<16];var all=new MemoryStream();while(socket.State==WebSocketState.Open){var r=await socket.ReceiveAsync(new ArraySegment<byte>(buffer),CancellationToken.None);all.Write(buffer,0,r.Count);if(!r.EndOfMessage)continue;
  try{var m=json.Deserialize<Json>(Encoding.UTF8.GetString(all.ToArray()));object id,error,session;CoreWebView2 page;
   if(m.TryGetValue("id",out id)){var t=calls[(int)id];calls.Remove((int)id);if(m.TryGetValue("error",out error))t.SetException(new Exception((string)((Json)error)["message"]));else t.SetResult((Json)m["result"]);}
   else if(m.TryGetValue("sessionId",out session)&&pages.TryGetValue((string)session,out page))page.On((string)m["method"],(Json)m["params"]);
   else if((string)m["method"]=="Target.targetCreated"){var info=(Json)((Json)m["params"])["targetInfo"];if(info.ContainsKey("openerId"))_=Send(null,"Target.closeTarget",new{targetId=info["targetId"]});}}
  catch(Exception ex){Console.Error.WriteLine(ex);}finally{all.SetLength(0);}}}
 internal async Task<CoreWebView2> Open(WinForms.WebView2 control,CoreWebView2ControllerOptions options){Task<object> context;if(!contexts.TryGetValue(options.ProfileName,out context))contexts[options.ProfileName]=context=Context();var id=await context;
  var target=(string)(await Send(null,"Target.createTarget",new{url="about:blank",browserContextId=id}))["targetId"];var session=(string)(await Send(null,"Target.attachToTarget",new{targetId=target,flatten=true}))["sessionId"];
  var page=pages[session]=new CoreWebView2(this,session,target,control);
  await Task.WhenAll(Send(session,"Page.enable"),Send(session,"Network.enable"),Send(session,"Runtime.enable"),Send(session,"Runtime.addBinding",new{name="hermesWebview"}),Send(session,"Emulation.setFocusEmulationEnabled",new{enabled=true}),
   Send(session,"Page.addScriptToEvaluateOnNewDocument",new{source="(()=>{const w=new EventTarget();w.postMessage=m=>hermesWebview(JSON.stringify(m));(window.chrome=window.chrome||{}).webview=w;})()"}),Send(session,"Page.startScreencast",new{format="jpeg",quality=85}));
  page.Resize(control.Width,control.Height);return page;}
 async Task<object> Context(){var id=(await Send(null,"Target.createBrowserContext"))["browserContextId"];await Send(null,"Browser.setDownloadBehavior",new{behavior="allow",browserContextId=id,downloadPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads")});return id;}
 internal void DevTools(string target) => Process.Start(new ProcessStartInfo("chromium","--no-sandbox --no-first-run --disable-background-networking --user-data-dir="+Path.Combine(Path.GetTempPath(),"HermesDevTools-"+Guid.NewGuid().ToString("N"))+" http://127.0.0.1:"+port+"/devtools/inspector.html?ws=127.0.0.1:"+port+"/devtools/page/"+target){UseShellExecute=false});
}

public class CoreWebView2 {
 readonly CoreWebView2Environment env; readonly string session, target; readonly WinForms.WebView2 control; readonly Dictionary<string, string> methods = new Dictionary<string, string>(); string document, failure; int status; internal bool canGoBack;
 internal CoreWebView2(CoreWebView2Environment e,string s,string t,WinForms.WebView2 c){env=e;session=s;target=t;control=c;}
 public string Source { get; private set; } = "about:blank";
 public readonly CoreWebView2Settings Settings = new CoreWebView2Settings(); public readonly CoreWebView2Profile Profile = new CoreWebView2Profile();
 public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting; public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted; public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
 public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested; public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived; public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs> WebResourceResponseReceived;
 internal Task<Json> Send(string method,object args=null) => env.Send(session,method,args);
 /// <summary>
 /// NavigationStarting is raised only by Navigate, so links, forms, scripts, Reload and GoBack
 /// neither raise it nor can be canceled. WebView2 raises it for each navigation.
 /// </summary>
 public void Navigate(string uri){var a=new CoreWebView2NavigationStartingEventArgs{Uri=uri};NavigationStarting?.Invoke(this,a);if(!a.Cancel)_=Send("Page.navigate",new{url=uri});}
 public void PostWebMessageAsJson(string message) => _=Send("Runtime.evaluate",new{expression="chrome.webview.dispatchEvent(new MessageEvent('message',{data:"+message+"}))"});
 public async Task<string> ExecuteScriptAsync(string script){var r=await Send("Runtime.evaluate",new{expression=script,returnByValue=true});object value;return r.ContainsKey("exceptionDetails")||!((Json)r["result"]).TryGetValue("value",out value)?"null":CoreWebView2Environment.json.Serialize(value);}
 public void OpenDevToolsWindow() => env.DevTools(target);
 internal void Resize(int w,int h){if(w>0&&h>0)_=Send("Emulation.setDeviceMetricsOverride",new{width=w,height=h,deviceScaleFactor=1,mobile=false});}
 async Task History(){var h=await Send("Page.getNavigationHistory");canGoBack=(int)h["currentIndex"]>0;}
 void Changed(string url){Source=url;SourceChanged?.Invoke(this,new CoreWebView2SourceChangedEventArgs());}
 async void Completed(CoreWebView2NavigationCompletedEventArgs a){document=null;await History();NavigationCompleted?.Invoke(this,a);}
 internal void On(string method,Json p){object value;
  if(method=="Page.frameNavigated"){var f=(Json)p["frame"];if(!f.ContainsKey("parentId"))Changed((string)(f.TryGetValue("unreachableUrl",out value)?value:f["url"]));}
  else if(method=="Page.navigatedWithinDocument"&&(string)p["frameId"]==target){Changed((string)p["url"]);_=History();}
  else if(method=="Network.requestWillBeSent"){var id=(string)p["requestId"];methods[id]=(string)((Json)p["request"])["method"];if(p.TryGetValue("frameId",out value)&&(string)value==target&&id==(string)p["loaderId"]&&(string)p["type"]=="Document"){document=id;failure=null;status=0;}}
  else if(method=="Network.responseReceived"){var id=(string)p["requestId"];var code=Convert.ToInt32(((Json)p["response"])["status"]);if(id==document)status=code;string verb;methods.TryGetValue(id,out verb);
   WebResourceResponseReceived?.Invoke(this,new CoreWebView2WebResourceResponseReceivedEventArgs{Request=new CoreWebView2WebResourceRequest{Method=verb},Response=new CoreWebView2WebResourceResponse{StatusCode=code}});}
  else if(method=="Network.loadingFailed"&&(string)p["requestId"]==document)failure=(string)p["errorText"];
  else if(method=="Network.loadingFinished")methods.Remove((string)p["requestId"]);
  else if(method=="Page.loadEventFired")Completed(new CoreWebView2NavigationCompletedEventArgs{HttpStatusCode=status,IsSuccess=failure==null&&status<400,WebErrorStatus=failure??(status>=400?"HTTP "+status:"")});
  else if(method=="Page.windowOpen")NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs{Uri=(string)p["url"]});
  else if(method=="Runtime.bindingCalled"&&(string)p["name"]=="hermesWebview")WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs{Source=Source,WebMessageAsJson=(string)p["payload"]});
  else if(method=="Page.screencastFrame"){_=Send("Page.screencastFrameAck",new{sessionId=p["sessionId"]});control.Show(Convert.FromBase64String((string)p["data"]));}}
}
}

namespace Microsoft.Web.WebView2.WinForms {
using Microsoft.Web.WebView2.Core;
public class WebView2 : Control {
 static readonly Dictionary<Keys, string> keys = new Dictionary<Keys, string>{{Keys.Return,"Enter"},{Keys.Back,"Backspace"},{Keys.Delete,"Delete"},{Keys.Tab,"Tab"},{Keys.Left,"ArrowLeft"},{Keys.Right,"ArrowRight"},{Keys.Up,"ArrowUp"},{Keys.Down,"ArrowDown"},{Keys.Home,"Home"},{Keys.End,"End"},{Keys.Escape,"Escape"}};
 Image frame;
 public CoreWebView2 CoreWebView2 { get; private set; }
 public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment,CoreWebView2ControllerOptions options){if(CoreWebView2==null)CoreWebView2=await environment.Open(this,options);}
 public Uri Source { get => new Uri(CoreWebView2.Source); set => CoreWebView2.Navigate(value.AbsoluteUri); }
 public bool CanGoBack => CoreWebView2.canGoBack;
 public void GoBack() => _=CoreWebView2.Send("Runtime.evaluate",new{expression="history.back()"});
 public void Reload() => _=CoreWebView2.Send("Page.reload");
 public Task<string> ExecuteScriptAsync(string script) => CoreWebView2.ExecuteScriptAsync(script);
 internal void Show(byte[] jpeg){var old=frame;frame=Image.FromStream(new MemoryStream(jpeg));old?.Dispose();Invalidate();}
 protected override void OnPaint(PaintEventArgs e){if(frame!=null)e.Graphics.DrawImage(frame,0,0,frame.Width,frame.Height);}
 protected override void OnSizeChanged(EventArgs e){base.OnSizeChanged(e);CoreWebView2?.Resize(Width,Height);}
 protected override bool IsInputKey(Keys key) => true;
 void Mouse(string type,MouseEventArgs e,int wheel=0){if(CoreWebView2!=null)_=CoreWebView2.Send("Input.dispatchMouseEvent",new{type,x=e.X,y=e.Y,button=type=="mouseMoved"?"none":e.Button.ToString().ToLowerInvariant(),clickCount=1,deltaX=0,deltaY=wheel});}
 protected override void OnMouseDown(MouseEventArgs e){Focus();Mouse("mousePressed",e);}
 protected override void OnMouseUp(MouseEventArgs e) => Mouse("mouseReleased",e);
 protected override void OnMouseMove(MouseEventArgs e) => Mouse("mouseMoved",e);
 protected override void OnMouseWheel(MouseEventArgs e) => Mouse("mouseWheel",e,-e.Delta);
 protected override void OnKeyPress(KeyPressEventArgs e){if(CoreWebView2!=null&&!char.IsControl(e.KeyChar))_=CoreWebView2.Send("Input.insertText",new{text=e.KeyChar.ToString()});}
 /// <summary>
 /// Only the keys in the table and printable characters from OnKeyPress reach the page, so Ctrl and
 /// Alt shortcuts are dropped. The WebView2 control receives all keyboard input.
 /// </summary>
 protected override void OnKeyDown(KeyEventArgs e){string key;if(CoreWebView2==null||!keys.TryGetValue(e.KeyCode,out key))return;foreach(var type in new[]{"keyDown","keyUp"})_=CoreWebView2.Send("Input.dispatchKeyEvent",new{type,key,code=key,windowsVirtualKeyCode=(int)e.KeyCode,text=type=="keyDown"&&key=="Enter"?"\r":""});}
}
}
