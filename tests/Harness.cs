using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Hermes as the program joins itself: made by its own constructor, its Form run on an STA thread with the real shell.html,
// reached by reflection; and the tests' pages, served on 127.0.0.1 over HTTP and over HTTPS (a certificate made by openssl).
public class Harness : IDisposable {
 const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
 /// <summary>
 /// This path is resolved from the test binary's folder. Make passes it to every Hermes form, and
 /// the Studio test expects the studio tab to show this file's URL.
 /// </summary>
 public static readonly string Studio = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/hermes/agente/estudio.html"));
 public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
 public readonly string Root = Folder(); public readonly int Http, Https; public Form Form;
 public readonly Dictionary<string, string> Answers = new Dictionary<string, string>();
 public Harness(){Http=Serve(s=>s);var cert=Path.Combine(Root,"c.pfx");
  // The key has no passphrase (-nodes) and the PKCS#12 file has an empty password, which is the ""
  // the next line passes to X509Certificate2.
  Run("openssl","req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout "+Root+"/k.pem -out "+Root+"/c.pem");Run("openssl","pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -passout pass: -inkey "+Root+"/k.pem -in "+Root+"/c.pem -out "+cert);
  var certificate=new X509Certificate2(cert,"");Https=Serve(s=>{var tls=new SslStream(s);tls.AuthenticateAsServer(certificate);return tls;});
  // This binds a free loopback port and releases it at once, so nothing listens there. A
  // connection that the rule below sends from example.com to this port is expected to fail.
  var closed=new TcpListener(IPAddress.Loopback,0);closed.Start();var port=((IPEndPoint)closed.LocalEndpoint).Port;closed.Stop();
  Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS","--ignore-certificate-errors --disable-popup-blocking \"--host-resolver-rules=MAP example.com 127.0.0.1:"+port+"\"");
  // The form runs on a background STA thread, as Windows Forms needs. The constructor blocks until
  // Load fires, so Form is set before any Invoke.
  var made=new ManualResetEventSlim();var ui=new Thread(()=>{Form=Make(Path.Combine(Root,"datos"));Form.Load+=(s,e)=>made.Set();Application.Run(Form);}){IsBackground=true};ui.SetApartmentState(ApartmentState.STA);ui.Start();made.Wait();
  // Waits up to 60 seconds for Hermes's ready field, read on the UI thread.
  Until(()=>Ui(()=>(bool)Get(Form,"ready")),60);
  // The timer ticks on the UI thread, where Answer can reach the dialogs Hermes opens.
  Ui(()=>{var timer=new System.Windows.Forms.Timer{Interval=150};timer.Tick+=(s,e)=>Answer();timer.Start();return timer;});}
 /// <summary>
 /// pkill -f matches whole command lines, so it ends every process whose arguments contain Root.
 /// </summary>
 public void Dispose(){Form.Invoke(new Action(Form.Close));Run("pkill","-f "+Root);}
 public static string Folder(){var d=Path.Combine(Path.GetTempPath(),"hermes-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
 public static Form Make(string dir) => (Form)Activator.CreateInstance(typeof(Microsoft.Web.WebView2.WinForms.WebView2).Assembly.GetType("Hermes"),Any,null,new object[]{dir,Studio},null);
 /// <summary>
 /// Looks for a field first and falls back to a property, so tests can read either kind by name.
 /// </summary>
 public static object Get(object o,string name){var f=o.GetType().GetField(name,Any);return f!=null?f.GetValue(o):o.GetType().GetProperty(name,Any).GetValue(o);}
 public static object Call(object o,string name,params object[] args) => o.GetType().GetMethod(name,Any).Invoke(o,args);
 static void Run(string file,string args){using(var p=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardError=true})){p.StandardError.ReadToEnd();p.WaitForExit();}}
 public T Ui<T>(Func<T> f) => (T)Form.Invoke(f);
 public void Until(Func<bool> ok,int seconds=20){var end=DateTime.Now.AddSeconds(seconds);while(!ok()){if(DateTime.Now>end)throw new TimeoutException();Thread.Sleep(100);}}
 public void Send(string action,string value="") => Ui(()=>Call(Form,"Message",Json.Serialize(new{action,value})));
 /// <summary>
 /// Invoke hands back the task from Hermes's Rpc, and .Result then waits on the test thread,
 /// leaving the UI thread free to finish it.
 /// </summary>
 public string Rpc(object request,Form hermes=null) => Ui(()=>(Task<string>)Call(hermes??Form,"Rpc",Json.Serialize(request))).Result;
 /// <summary>
 /// Wraps the call in a tools/call request and returns either the error's message or the text of
 /// the first content item.
 /// </summary>
 public string Tool(string name,object arguments=null){var r=Json.Deserialize<Dictionary<string,object>>(Rpc(new{jsonrpc="2.0",id=1,method="tools/call",@params=new{name,arguments=arguments??new{}}}));object error;
  return r.TryGetValue("error",out error)?(string)((Dictionary<string,object>)error)["message"]:(string)((Dictionary<string,object>)((System.Collections.ArrayList)((Dictionary<string,object>)r["result"])["content"])[0])["text"];}
 public object Active => Ui(()=>Get(Form,"active"));
 public List<object> Pages => Ui(()=>((System.Collections.IEnumerable)Get(Form,"pages")).Cast<object>().ToList());
 public string Url(object page) => Ui(()=>(string)Get(page,"url"));
 public List<string> Log(object page) => Ui(()=>((List<string>)Get(page,"log")).ToList());
 public string Script(object page,string js) => Ui(()=>(Task<string>)Call(Get(page,"web"),"ExecuteScriptAsync",js)).Result;
 /// <summary>
 /// Counts the log lines before sending go. It then waits for the target URL and a new line
 /// starting with loaded, so an earlier load message cannot end the wait.
 /// </summary>
 public object Go(string url,string loaded="Página cargada"){var p=Active;var n=Log(p).Count;Send("go",url);Until(()=>Url(p)==url&&Log(p).Skip(n).Any(x=>x.StartsWith(loaded)));return p;}
 public string Page(string path,bool secure=false) => (secure?"https://127.0.0.1:"+Https:"http://127.0.0.1:"+Http)+path;
 /// <summary>
 /// A dialog with an OK or Aceptar button is handled if its title starts with a key of Answers. All
 /// its text boxes get that answer before the click, and a Browse For Folder dialog is accepted
 /// unchanged.
 /// </summary>
 void Answer(){foreach(var f in Application.OpenForms.Cast<Form>().ToList()){var ok=f.Controls.OfType<Button>().FirstOrDefault(b=>b.Text=="OK"||b.Text=="Aceptar");var key=Answers.Keys.FirstOrDefault(k=>f.Text.StartsWith(k));
  if(ok!=null&&key!=null)foreach(var t in f.Controls.OfType<TextBox>())t.Text=Answers[key];if(ok!=null&&(key!=null||f.Text=="Browse For Folder"))ok.PerformClick();}}
 /// <summary>
 /// Minimal HTTP server on a free loopback port that reads the request line, skips headers up to
 /// the blank line, answers and closes. /falta gets a 404 with plain text. Any other path gets a
 /// page titled with the path, holding a new-window link to /otra, an image from /falta and a login
 /// form.
 /// </summary>
 static int Serve(Func<Stream,Stream> wrap){var l=new TcpListener(IPAddress.Loopback,0);l.Start();
  Task.Run(async()=>{while(true){var c=await l.AcceptTcpClientAsync();_=Task.Run(()=>{try{using(c)using(var s=wrap(c.GetStream())){var r=new StreamReader(s);var path=r.ReadLine().Split(' ')[1];while(r.ReadLine()!="");
   var body=path=="/falta"?"No existe":"<title>Hermes "+path+"</title><h1>"+path+"</h1><a href=\"/otra\" target=\"_blank\">Otra</a><img src=\"/falta\"><form method=\"post\" action=\"/\"><input name=\"u\" autocomplete=\"username\"><input name=\"p\" type=\"password\"></form>";
   var bytes=System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 "+(path=="/falta"?"404 Not Found":"200 OK")+"\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "+System.Text.Encoding.UTF8.GetByteCount(body)+"\r\nConnection: close\r\n\r\n"+body);s.Write(bytes,0,bytes.Length);}}catch{}});}});
  return ((IPEndPoint)l.LocalEndpoint).Port;}
}
