/*
 * Runs a desktop browser whose frame is a local shell.html page in one WebView2, with each tab as
 * its own WebView2 bound to a named profile or an in-private session. The shell sends actions as
 * JSON strings to Message, which changes the tab list and calls Draw. Draw posts the whole state
 * back tagged with a generation number, and the shell replies with tab rectangles that LayoutPages
 * applies only while that generation is still current. After the shell reports ready, a named pipe
 * serves JSON-RPC tool calls limited to the one tab the user has shared through ToggleGrant. A
 * passphrase-derived key encrypts per-profile, per-site logins in a chosen folder, and Fill types
 * them into matching forms after each successful load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// ServeMcp and Rpc are started from a UI-thread handler, so their awaits resume on the WinForms
/// synchronization context alongside the WebView2 event handlers that touch the same fields.
/// </summary>
class Hermes : Form {
 readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer();
 /// <summary>
 /// A tab. id is a 32-hex-digit GUID used to match shell boxes and messages; label is the part
 /// after the slash, e.g. "Nodesk/Cajero" gives "Cajero". web stays null until the first Navigate.
 /// </summary>
 class Page { public string id = Guid.NewGuid().ToString("N"), profile, url = "", error = ""; public string label => temp ? "Temporal" : profile.Split('/').Last(); public bool temp, probe; public WebView2 web; public List<string> log = new List<string>(); }
 /// <summary>
 /// Shape of the shell's layout reply as read by JavaScriptSerializer; box values are CSS pixels.
 /// </summary>
 class Box { public string id { get; set; } public double x { get; set; } public double y { get; set; } public double w { get; set; } public double h { get; set; } }
 class LayoutMsg { public int generation { get; set; } public Box[] boxes { get; set; } }
 /// <summary>
 /// pages holds every open tab in creation order; visible is the shown subset (one tab, or up to
 /// three in compare mode); profiles is the "Group/Role" list kept in perfiles.txt.
 /// </summary>
 readonly List<Page> pages = new List<Page>(), visible = new List<Page>(); readonly List<string> profiles = new List<string>();
 readonly string root, studio; readonly WebView2 shell = new WebView2();
 /// <summary>
 /// ready turns true on the shell's first "ready" message, and until then Draw posts nothing; epoch
 /// counts posted states so stale layout replies can be told apart.
 /// </summary>
 CoreWebView2Environment env; Page active; bool inspect, compare, ready; int epoch;
 /// <summary>
 /// grant is the single tab shared with pipe clients and origin its scheme, host and port; origin
 /// stays null when the shared tab is the Estudio page.
 /// </summary>
 Page grant; Uri origin;
 /// <summary>
 /// When unlocked vaultKey holds 64 bytes, the first 32 for AES and the last 32 for HMAC; null
 /// means locked.
 /// </summary>
 byte[] vaultKey; string vaultDir;
 /// <summary>
 /// perfiles.txt is seeded with default profiles on first run; only lines with exactly one slash
 /// are kept, and duplicates are dropped.
 /// </summary>
 Hermes(string dir, string file){root = dir; studio = file; Text="Hermes Navegador"; Width=1320; Height=850; MinimumSize=new Size(740,470); BackColor=Color.FromArgb(246,248,252);var cfg=Path.Combine(root,"perfiles.txt");Directory.CreateDirectory(root);if(!File.Exists(cfg))File.WriteAllLines(cfg,new[]{"Nodesk/Administrador","Nodesk/Cajero","Nodesk/Cliente","Validate/Empresa","Trato/Administrador"});profiles.AddRange(File.ReadAllLines(cfg).Where(x=>x.Split('/').Length==2).Distinct());
 Controls.Add(new Label{Text="Iniciando Hermes…",AutoSize=true,Location=new Point(28,28)}); shell.Dock=DockStyle.Fill; Controls.Add(shell); shell.BringToFront();
 // WebView2 setup waits until the form is shown; the shell gets its own profile name so its
 // storage stays apart from the tabs.
 Shown += async delegate{
  try{env=await CoreWebView2Environment.CreateAsync(null,Path.Combine(root,"WebView2"));var shellOptions=env.CreateCoreWebView2ControllerOptions();shellOptions.ProfileName="HermesShell";
  await shell.EnsureCoreWebView2Async(env,shellOptions);var source=new Uri(Path.Combine(Path.GetDirectoryName(studio),"shell.html"));
  // Every navigation other than shell.html is cancelled and popups are swallowed, and messages are
  // accepted only when their source is that same URL.
  shell.CoreWebView2.NavigationStarting+=(o,a)=>a.Cancel=(a.Uri!=source.AbsoluteUri);
  shell.CoreWebView2.NewWindowRequested+=(o,a)=>a.Handled=true;
  shell.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled=false;shell.CoreWebView2.Settings.IsZoomControlEnabled=false;
  shell.CoreWebView2.WebMessageReceived+=(o,a)=>{if(a.Source==source.AbsoluteUri)Message(a.TryGetWebMessageAsString());};
  // The first tab is registered before the shell loads; Draw returns early here and the tab
  // appears once the shell sends ready.
  SelectPage(Create("Personal",false));shell.Source=source;
 }catch(Exception ex){MessageBox.Show(ex.Message,"Hermes · Error de inicio");Close();}};
}
 /// <summary>
 /// Only registers the tab; its WebView2 is created lazily by Navigate.
 /// </summary>
 Page Create(string profile,bool temp){var p=new Page{profile=profile,temp=temp};pages.Add(p);return p;}
 /// <summary>
 /// Selecting a tab always leaves compare mode and shows just that tab.
 /// </summary>
 void SelectPage(Page p){active=p;compare=false;visible.Clear();visible.Add(p);Draw();}
 /// <summary>
 /// Tabs leaving the visible set are hidden at once, while showing tabs waits for the shell's
 /// layout reply.
 /// </summary>
 void Draw(){if(!ready)return;epoch++;foreach(var p in pages)if(p.web!=null&&!visible.Contains(p))p.web.Visible=false;
 shell.CoreWebView2.PostWebMessageAsJson(json.Serialize(new{generation=epoch,vaultUnlocked=vaultKey!=null,permissionGranted=Granted(active),active=active.id,compare=compare,inspect=inspect,profiles=profiles,visible=visible.Select(p=>p.id),pages=pages.Select(p=>new{id=p.id,profile=p.profile,label=p.label,url=p.url,error=p.error,log=p.log})}));}
 /// <summary>
 /// Keeps the newest 20 entries by dropping the oldest.
 /// </summary>
 void Record(Page p,string message){p.log.Add(message);if(p.log.Count>20)p.log.RemoveAt(0);}
 string Target(string raw){raw=raw.Trim();Uri u;if(Uri.TryCreate(raw,UriKind.Absolute,out u)&&(u.Scheme=="http"||u.Scheme=="https"))return u.AbsoluteUri;if(!raw.Contains(" ")&&(raw.Contains(".")||raw.StartsWith("localhost"))&&Uri.TryCreate("https://"+raw,UriKind.Absolute,out u))return u.AbsoluteUri;return "https://duckduckgo.com/?q="+Uri.EscapeDataString(raw);}
 /// <summary>
 /// url is set and error cleared before anything can fail, so the shell shows the target even if
 /// setup throws.
 /// </summary>
 async Task Navigate(Page p,string url){p.url=url;p.error="";
  try{
  if(p.web==null){WebView2 v=new WebView2{Visible=false};p.web=v;Controls.Add(v);
   // The profile name is the lowercase hex SHA-256 of the profile string, so tabs of one profile
   // share stored data and different profiles do not; temporary tabs run in-private.
   var opt=env.CreateCoreWebView2ControllerOptions();using(var h=SHA256.Create())opt.ProfileName=BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(p.profile))).Replace("-","").ToLowerInvariant();opt.IsInPrivateModeEnabled=p.temp;
   await v.EnsureCoreWebView2Async(env,opt);
   // The tab may have been closed and disposed while the controller was being created.
   if(v.IsDisposed)return;
   v.CoreWebView2.Settings.IsPasswordAutosaveEnabled=!p.temp;
    v.CoreWebView2.Profile.PreferredTrackingPreventionLevel=CoreWebView2TrackingPreventionLevel.Balanced;
    // Any URL change revokes the share once the shared tab leaves the granted origin or the
    // Estudio page.
    v.CoreWebView2.SourceChanged+=(s,e)=>{p.url=v.CoreWebView2.Source;if(grant==p&&!Granted(p)){grant=null;origin=null;}Draw();};
    // After a successful load the vault is tried; an autocomplete failure is only logged and
    // leaves the error text alone.
    v.CoreWebView2.NavigationCompleted+=async(s,e)=>{p.error=e.IsSuccess?"":"No se pudo cargar la página · "+e.WebErrorStatus+". Pulsa ↻ para reintentar.";Record(p,e.IsSuccess?"Página cargada · HTTP "+e.HttpStatusCode:p.error);if(e.IsSuccess){try{await Fill(p);}catch{Record(p,"No se pudo autocompletar");}}
    // Tabs from the "internet" action check once, on their first completion, for status 200 on
    // example.com with the expected title.
    if(p.probe){p.probe=false;try{var t=await v.CoreWebView2.ExecuteScriptAsync("document.title");Record(p,e.IsSuccess&&e.HttpStatusCode==200&&v.Source.Host=="example.com"&&t.Contains("Example Domain")?"Internet verificado · HTTPS 200 y contenido de example.com confirmado":"Prueba sin confirmar · "+e.WebErrorStatus);}catch{Record(p,"La página no respondió a la verificación");}}
     Draw();};
    // Only 4xx and 5xx responses are logged, and the shell is redrawn only when inspect is on and
    // this tab is active.
    v.CoreWebView2.WebResourceResponseReceived+=(s,e)=>{if(e.Response.StatusCode>=400){Record(p,"HTTP "+e.Response.StatusCode+" · "+e.Request.Method);if(inspect&&p==active)Draw();}};
    // Popups never open windows; an http(s) target opens as a new tab with the same profile and
    // privacy mode.
    v.CoreWebView2.NewWindowRequested+=async(s,e)=>{e.Handled=true;Uri u;if(Uri.TryCreate(e.Uri,UriKind.Absolute,out u)&&(u.Scheme=="https"||u.Scheme=="http")){var t=Create(p.profile,p.temp);SelectPage(t);await Navigate(t,u.AbsoluteUri);}};
  }
  if(p.web.CoreWebView2!=null)p.web.CoreWebView2.Navigate(p.url);
  }catch(Exception ex){p.error=ex.Message;if(p.web!=null){p.web.Dispose();p.web=null;}}
  Draw();}
 /// <summary>
 /// Replies for an older generation are ignored. Boxes are scaled by DPI: at 120 DPI zoom is 1.25,
 /// so a box at x=100 with width 400 becomes 125 and 500 device pixels before being clipped to the
 /// client area.
 /// </summary>
 void LayoutPages(string value){var msg=json.Deserialize<LayoutMsg>(value);if(msg.generation!=epoch)return;double zoom;using(Graphics g=CreateGraphics())zoom=g.DpiX/96.0;
  // Tabs without a box, outside the visible set or holding an error stay hidden, leaving the error
  // to the shell.
  foreach(var p in pages){if(p.web==null)continue;var b=msg.boxes.FirstOrDefault(x=>x.id==p.id);if(b==null||!visible.Contains(p)||p.error!=""){p.web.Visible=false;continue;}
   p.web.Bounds=Rectangle.Intersect(ClientRectangle,new Rectangle((int)(b.x*zoom),(int)(b.y*zoom),(int)(b.w*zoom),(int)(b.h*zoom)));p.web.Visible=true;p.web.BringToFront();}}
 /// <summary>
 /// Each message is a string dictionary with action and value; p is the tab active on arrival, even
 /// if later steps change active.
 /// </summary>
 async void Message(string raw){try{var m=json.Deserialize<Dictionary<string,string>>(raw);string action=m["action"],value=m["value"];Page p=active;
  // lock, unlock and savepw are checked on their own before the main chain, match none of its
  // branches, and so end at the final Draw.
  if(action=="lock")LockVault();
  if(action=="unlock"){UnlockVault();await Fill(p);}
  if(action=="savepw")StorePassword(p);
  // ready starts the pipe server only once; layout returns before the closing Draw, which would
  // bump the generation again; add accepts "Group/Role" with 1 to 48 letters, digits, spaces,
  // underscores or hyphens on each side; group opens the first profile of that group, reusing an
  // open tab; close falls back to the last remaining tab or a new Personal one.
  if(action=="share")ToggleGrant();
  else if(action=="ready"){if(!ready){ready=true;_=ServeMcp();}}
  else if(action=="layout"){LayoutPages(value);return;}
  else if(action=="add"){if(Regex.IsMatch(value,@"^[\p{L}\d _-]{1,48}/[\p{L}\d _-]{1,48}$")&&!profiles.Contains(value)){File.AppendAllLines(Path.Combine(root,"perfiles.txt"),new[]{value});profiles.Add(value);SelectPage(Create(value,false));}}
  else if(action=="profile"||action=="group"){string role=action=="group"?profiles.FirstOrDefault(x=>x.StartsWith(value+"/")):value;if(role!=null)SelectPage(pages.FirstOrDefault(x=>x.profile==role)??Create(role,false));}
  else if(action=="new")SelectPage(Create(p.profile,p.temp));
  else if(action=="private")SelectPage(Create("Temporal-"+Guid.NewGuid().ToString("N"),true));
  else if(action=="close"){if(grant==p){grant=null;origin=null;}pages.Remove(p);if(p.web!=null)p.web.Dispose();SelectPage(pages.LastOrDefault()??Create("Personal",false));}
  else if(action=="select")SelectPage(pages.First(x=>x.id==value));
  else if(action=="focus")active=visible.First(x=>x.id==value);
  else if(action=="go"){if(value.Trim()!="")await Navigate(p,Target(value));}
  else if(action=="internet"){var page=Create("Prueba de Internet",true);page.probe=true;inspect=true;SelectPage(page);await Navigate(page,"https://example.com/");}
  else if(action=="studio"){var page=pages.FirstOrDefault(x=>x.profile=="Estudio")??Create("Estudio",false);SelectPage(page);await Navigate(page,new Uri(studio).AbsoluteUri);}
  else if(action=="inspect")inspect=!inspect;
  else if(action=="devtools"){if(p.web!=null&&p.web.CoreWebView2!=null)p.web.CoreWebView2.OpenDevToolsWindow();}
  else if(action=="back"){if(p.web!=null&&p.web.CanGoBack)p.web.GoBack();}
  else if(action=="reload"){if(p.url!="")if(p.error!="")await Navigate(p,p.url);else if(p.web!=null)p.web.Reload();}
  else if(action=="single")SelectPage(p);
  else if(action=="compare"&&value.Trim()!="")
  { var group=p.profile.Split('/')[0]+"/";var roles=profiles.Where(x=>x.StartsWith(group)).Take(3).ToList();
    // Compare takes the first three profiles of the active tab's group; if the active profile
    // belongs but is not among them it replaces the last, so Administrador, Cajero, Cliente with
    // active Soporte becomes Administrador, Cajero, Soporte.
    if(!roles.Contains(p.profile)&&p.profile.StartsWith(group))roles[roles.Count-1]=p.profile;
    // The active tab is reused; other roles reuse their first open tab or get a new one.
    var ps=roles.Select(x=>x==p.profile?p:pages.FirstOrDefault(t=>t.profile==x)??Create(x,false)).ToArray();
    // A group with one profile, or a tab outside any group such as Personal, leaves the view
    // unchanged.
    if(ps.Length>=2){
    // Layout is posted before loading so all tabs are placed while they navigate in parallel.
    visible.Clear();visible.AddRange(ps);compare=true;Draw();
    await Task.WhenAll(ps.Select(t=>Navigate(t,Target(value))));}
  }
  // Failures are shown in a message box, since an async void method has no caller to receive them.
  Draw();}catch(Exception ex){MessageBox.Show(ex.Message,"Hermes");}}
 /// <summary>
 /// args[0] is the data folder and args[1] the Estudio file; shell.html is loaded from that file's
 /// folder.
 /// </summary>
 [STAThread] static void Main(string[] args){Application.EnableVisualStyles();Application.Run(new Hermes(args[0],args[1]));}
 bool Granted(Page p){if(ReferenceEquals(p,grant)&&p!=null&&p.profile=="Estudio"&&p.url==new Uri(studio).AbsoluteUri)return true;Uri u;return ReferenceEquals(p,grant)&&origin!=null&&Uri.TryCreate(p.url,UriKind.Absolute,out u)&&u.GetLeftPart(UriPartial.Authority)==origin.GetLeftPart(UriPartial.Authority);}
 /// <summary>
 /// Toggling off clears the grant; toggling on needs an http(s) URL or the Estudio page and
 /// replaces any earlier share.
 /// </summary>
 void ToggleGrant(){if(Granted(active)){grant=null;origin=null;}else{if(active.profile=="Estudio"&&active.url==new Uri(studio).AbsoluteUri){grant=active;origin=null;Draw();return;}Uri u;if(!Uri.TryCreate(active.url,UriKind.Absolute,out u)||(u.Scheme!="http"&&u.Scheme!="https")){MessageBox.Show("Abre un sitio web y selecciona su pestaña.");return;}grant=active;origin=u;}Draw();}
 /// <summary>
 /// The pipe ACL drops inherited rules and allows only the current user's SID; one client at a
 /// time, one JSON-RPC request per line. After a disconnect or IO error it waits 350 ms and listens
 /// again; disposal ends the loop.
 /// </summary>
 async Task ServeMcp(){var sid=WindowsIdentity.GetCurrent().User;var sec=new PipeSecurity();sec.SetAccessRuleProtection(true,false);sec.AddAccessRule(new PipeAccessRule(sid,PipeAccessRights.FullControl,AccessControlType.Allow));while(!IsDisposed){try{using(var s=new NamedPipeServerStream("Hermes.Navegador.MCP",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,sec)){await s.WaitForConnectionAsync();using(var r=new StreamReader(s,new UTF8Encoding(false),false,4096,true))using(var w=new StreamWriter(s,new UTF8Encoding(false),4096,true)){w.AutoFlush=true;string line;while((line=await r.ReadLineAsync())!=null&&!IsDisposed){string response=await Rpc(line);if(response!=null)await w.WriteLineAsync(response);}}}}catch(IOException){}catch(ObjectDisposedException){break;}catch{}await Task.Delay(350);}}
 /// <summary>
 /// Requests longer than 65536 characters are rejected; messages without an id are notifications
 /// and get no reply.
 /// </summary>
 async Task<string> Rpc(string line){object id=null;try{if(line.Length>65536)throw new Exception("Solicitud demasiado grande");var msg=json.Deserialize<Dictionary<string,object>>(line);if(!msg.TryGetValue("id",out id))return null;
  var method=Convert.ToString(msg["method"]);object result;
  // Fixed capability reply; tools/list advertises the six tools handled below.
  if(method=="initialize")result=new{protocolVersion="2024-11-05",capabilities=new{tools=new{}},serverInfo=new{name="hermes",version="0.3.1"}};
  else if(method=="ping")result=new{};
  else if(method=="tools/list")result=new{tools=new object[]{new{name="video_editar",description="Edita título, cierre, formato y duración del Estudio compartido",inputSchema=new{type="object",properties=new{titulo=new{type="string"},cierre=new{type="string"},aspecto=new{type="string"},duracion=new{type="integer"}}}},new{name="video_exportar",description="Inicia la exportación del proyecto en el Estudio compartido",inputSchema=new{type="object",properties=new{}}},new{name="video_estado",description="Consulta el estado del render en el Estudio compartido",inputSchema=new{type="object",properties=new{}}},new{name="pagina",description="Título y controles visibles de la pestaña compartida",inputSchema=new{type="object",properties=new{}}},new{name="diagnostico",description="Eventos de navegación y estados HTTP recientes",inputSchema=new{type="object",properties=new{}}},new{name="abrir_ruta",description="Abre una ruta del mismo origen en el perfil compartido",inputSchema=new{type="object",properties=new{ruta=new{type="string"}},required=new[]{"ruta"}}}}};
  else if(method=="tools/call")
  { var p=(Dictionary<string,object>)msg["params"];string name=(string)p["name"];string text;var target=grant;
    // Every tool call rechecks the grant at call time, since the user may have unshared or
    // navigated away.
    if(target==null||!Granted(target)||target.web==null||target.web.CoreWebView2==null)throw new Exception("Comparte la pestaña desde Inspección.");
    // video_ tools need the Estudio tab; arguments default to an empty object and go as JSON to
    // window.hermesVideo, which runs only if the page is still on the studio URL.
    if(name.StartsWith("video_")){if(target.profile!="Estudio"||target.url!=new Uri(studio).AbsoluteUri)throw new Exception("Comparte la pestaña Estudio.");object args=p.ContainsKey("arguments")?p["arguments"]:new Dictionary<string,object>();
     var call="location.href==="+json.Serialize(new Uri(studio).AbsoluteUri)+" && window.hermesVideo("+json.Serialize(name)+","+json.Serialize(args)+")";
     text=await target.web.ExecuteScriptAsync(call);}
    else {if(origin==null)throw new Exception("El Estudio solo admite herramientas de video.");
     // Other tools need a website grant with origin set. pagina returns the title and up to 120
     // visible links, buttons and headings outside forms and editable areas, names cut to 100
     // characters, or null if the origin changed; the grant is checked again after the script.
     if(name=="pagina"){var token=json.Serialize(origin.GetLeftPart(UriPartial.Authority));var script="location.origin==="+token+" ? ({titulo:document.title,controles:[...document.querySelectorAll('a,button,h1,h2,[role=button]')].filter(e=>e.getClientRects().length&&!e.closest('form,[contenteditable]')).slice(0,120).map(e=>({tipo:e.tagName,nombre:(e.innerText||e.getAttribute('aria-label')||'').slice(0,100)}))}) : null";text=await target.web.ExecuteScriptAsync(script);if(!Granted(target))throw new Exception("Permiso revocado");}
     else if(name=="diagnostico")text=string.Join("\n",target.log);
     else if(name=="abrir_ruta"){var a=(Dictionary<string,object>)p["arguments"];string rel=(string)a["ruta"];Uri u;if(!rel.StartsWith("/")||!Uri.TryCreate(origin,rel,out u)||u.GetLeftPart(UriPartial.Authority)!=origin.GetLeftPart(UriPartial.Authority))throw new Exception("La ruta debe pertenecer al sitio compartido");target.web.CoreWebView2.Navigate(u.AbsoluteUri);text="Navegación solicitada";}
     else throw new Exception("Herramienta desconocida");}
    // abrir_ruta accepts only paths starting with "/" that still resolve to the shared authority,
    // so "//other.host/x" is refused; every result is wrapped as one text content item.
    result=new{content=new[]{new{type="text",text=text}}};}
  else return json.Serialize(new{jsonrpc="2.0",id=id,error=new{code=-32601,message="Método desconocido"}});
  // Unknown methods get code -32601; any thrown error, including a missing grant, gets -32602 with
  // its message.
  return json.Serialize(new{jsonrpc="2.0",id=id,result=result});
 }catch(Exception e){return json.Serialize(new{jsonrpc="2.0",id=id,error=new{code=-32602,message=e.Message}});}}
 /// <summary>
 /// Modal one-field prompt: returns the text on Aceptar and null when closed any other way; secret
 /// masks the input.
 /// </summary>
 string Field(string title,bool secret){using(Form f=new Form{Text=title,Width=430,Height=145,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog}){TextBox t=new TextBox{Left=14,Top=12,Width=380,UseSystemPasswordChar=secret};Button ok=new Button{Text="Aceptar",Left=300,Top=50,DialogResult=DialogResult.OK};f.Controls.Add(t);f.Controls.Add(ok);f.AcceptButton=ok;return f.ShowDialog(this)==DialogResult.OK?t.Text:null;}}
 /// <summary>
 /// Key bytes are zeroed before the reference is dropped.
 /// </summary>
 void LockVault(){if(vaultKey!=null)Array.Clear(vaultKey,0,vaultKey.Length);vaultKey=null;}
 /// <summary>
 /// The last chosen folder is remembered in vault-folder.txt; entries live in its HermesVault
 /// subfolder, and a missing vault-v1 header means a new vault is created.
 /// </summary>
 void UnlockVault(){using(var dlg=new FolderBrowserDialog{Description="Elige la carpeta de la bóveda. Usa la misma carpeta sincronizada en tus equipos."}){var marker=Path.Combine(root,"vault-folder.txt");if(File.Exists(marker))dlg.SelectedPath=File.ReadAllText(marker);if(dlg.ShowDialog(this)!=DialogResult.OK)return;var dir=Path.Combine(dlg.SelectedPath,"HermesVault");Directory.CreateDirectory(dir);var headerFile=Path.Combine(dir,"vault-v1");bool create=!File.Exists(headerFile);
  // Cancelling the first prompt returns quietly; for a new vault, fewer than 12 characters or a
  // repeat that differs or is cancelled throws.
  var pass=Field(create?"Crear frase maestra (mínimo 12 caracteres)":"Desbloquear bóveda",true);if(pass==null)return;if(create&&(pass.Length<12||Field("Repetir frase maestra",true)!=pass))throw new Exception("La frase debe coincidir y tener al menos 12 caracteres.");
  // The header is 48 bytes: a 16-byte random salt followed by a 32-byte check value.
  var header=create?new byte[48]:File.ReadAllBytes(headerFile);if(header.Length!=48)throw new Exception("Cabecera de bóveda inválida");byte[] salt=new byte[16];if(create){using(var random=RandomNumberGenerator.Create())random.GetBytes(salt);Buffer.BlockCopy(salt,0,header,0,16);}else Buffer.BlockCopy(header,0,salt,0,16);
  // PBKDF2-SHA256 with 250000 iterations yields 64 bytes, bytes 0 to 31 for AES and 32 to 63 for
  // HMAC.
  byte[] master;using(var kdf=new Rfc2898DeriveBytes(pass,salt,250000,HashAlgorithmName.SHA256))master=kdf.GetBytes(64);byte[] check;
  // The check is an HMAC of a fixed label under the HMAC half, letting a passphrase be verified
  // without storing any key.
  using(var h=new HMACSHA256(Sub(master,32,32)))check=h.ComputeHash(Encoding.UTF8.GetBytes("HermesVault/v1"));
  // CreateNew fails rather than overwrite a header created in the meantime.
  if(create){Buffer.BlockCopy(check,0,header,16,32);using(var f=new FileStream(headerFile,FileMode.CreateNew))f.Write(header,0,header.Length);}
  else if(!Equal(check,Sub(header,16,32))){Array.Clear(master,0,64);throw new Exception("Frase incorrecta");}
  // Any previous key is wiped before the new one is kept.
  LockVault();vaultKey=master;vaultDir=dir;File.WriteAllText(marker,dlg.SelectedPath);}}
 static byte[] Sub(byte[] b,int pos,int len){var r=new byte[len];Buffer.BlockCopy(b,pos,r,0,len);return r;}
 /// <summary>
 /// ORs every byte difference together, so the loop always runs the full length whatever position
 /// differs.
 /// </summary>
 static bool Equal(byte[] a,byte[] b){if(a.Length!=b.Length)return false;int d=0;for(int i=0;i<a.Length;i++)d|=a[i]^b[i];return d==0;}
 /// <summary>
 /// The entry name is the uppercase hex HMAC of profile, newline and site authority: one file per
 /// profile and site, with neither readable from the name.
 /// </summary>
 string VaultPath(Page p,Uri site){using(var h=new HMACSHA256(Sub(vaultKey,32,32)))return Path.Combine(vaultDir,BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(p.profile+"\n"+site.GetLeftPart(UriPartial.Authority)))).Replace("-","")+".hv");}
 /// <summary>
 /// A locked vault prompts for unlock first and returns quietly if the user cancels.
 /// </summary>
 void StorePassword(Page p){if(vaultKey==null)UnlockVault();if(vaultKey==null)return;var site=new Uri(p.url);if(p.temp||site.Scheme!="https")throw new Exception("Elige una pestaña HTTPS de un perfil persistente.");
  var user=Field("Usuario · "+site.Host,false);if(user==null)return;var pw=Field("Contraseña · "+site.Host,true);if(string.IsNullOrEmpty(pw))return;
  // Entry layout is a 16-byte IV, the AES ciphertext of the JSON record, then a 32-byte HMAC.
  var final=VaultPath(p,site);var plain=Encoding.UTF8.GetBytes(json.Serialize(new{user=user,pw=pw,origin=site.GetLeftPart(UriPartial.Authority),profile=p.profile}));byte[] output;using(var aes=Aes.Create()){aes.Key=Sub(vaultKey,0,32);aes.GenerateIV();using(var e=aes.CreateEncryptor()){var cipher=e.TransformFinalBlock(plain,0,plain.Length);output=new byte[16+cipher.Length+32];Buffer.BlockCopy(aes.IV,0,output,0,16);Buffer.BlockCopy(cipher,0,output,16,cipher.Length);}}Array.Clear(plain,0,plain.Length);
  // The HMAC covers IV and ciphertext and fills the last 32 bytes.
  using(var h=new HMACSHA256(Sub(vaultKey,32,32)))Buffer.BlockCopy(h.ComputeHash(output,0,output.Length-32),0,output,output.Length-32,32);
  // Written to a unique temporary file first and then swapped in, so a failed write leaves the old
  // entry in place.
  string temp=final+"."+Guid.NewGuid().ToString("N");File.WriteAllBytes(temp,output);if(File.Exists(final))File.Replace(temp,final,null);else File.Move(temp,final);}
 /// <summary>
 /// Returns quietly when locked, private, non-HTTPS or without an entry; entries under 64 or over
 /// 65536 bytes, or with a wrong HMAC, are never decrypted.
 /// </summary>
 async Task Fill(Page p){if(vaultKey==null||p.temp||p.web==null)return;Uri site;if(!Uri.TryCreate(p.url,UriKind.Absolute,out site)||site.Scheme!="https")return;var final=VaultPath(p,site);if(!File.Exists(final))return;var b=File.ReadAllBytes(final);if(b.Length<64||b.Length>65536)return;using(var h=new HMACSHA256(Sub(vaultKey,32,32)))if(!Equal(h.ComputeHash(b,0,b.Length-32),Sub(b,b.Length-32,32)))return;
  // Ciphertext runs from byte 16 to 32 bytes before the end, so its length is the total minus 48.
  using(var aes=Aes.Create()){aes.Key=Sub(vaultKey,0,32);aes.IV=Sub(b,0,16);using(var d=aes.CreateDecryptor()){var plain=d.TransformFinalBlock(b,16,b.Length-48);var data=json.Deserialize<Dictionary<string,string>>(Encoding.UTF8.GetString(plain));Array.Clear(plain,0,plain.Length);
   // The record itself must name this site and profile, besides its file name matching.
   if(data["origin"]!=site.GetLeftPart(UriPartial.Authority)||data["profile"]!=p.profile)return;
   // Fills only the first visible empty password box not marked new-password whose form posts to
   // the same origin, and skips when a username field already holds another user; values go
   // through the native setter plus an input event so page scripts see them.
   var script="(()=>{if(location.origin!=="+json.Serialize(data["origin"])+")return;const p=[...document.querySelectorAll('input[type=password]')].find(i=>i.getClientRects().length&&!i.value&&i.autocomplete!=='new-password');if(!p||!p.form||new URL(p.form.action,location.href).origin!==location.origin)return;const u=p.form.querySelector('input[autocomplete=username],input[type=email],input[type=text]');if(u&&u.value&&u.value!=="+json.Serialize(data["user"])+")return;const fill=(i,v)=>{Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set.call(i,v);i.dispatchEvent(new Event('input',{bubbles:true}));};if(u)fill(u,"+json.Serialize(data["user"])+");fill(p,"+json.Serialize(data["pw"])+");})()";await p.web.ExecuteScriptAsync(script);}}}
}
