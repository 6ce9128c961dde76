/*
 * Drives Hermes end to end through the shared Harness. Tests send shell actions with Send, call
 * the agent's JSON-RPC tools with Tool, and read tabs' fields, logs and script results by
 * reflection. They wait with Until for Chromium to catch up. All tests act on the one Harness
 * form, so each first picks the profile or tab it needs. A second Hermes form, made in a new
 * folder and never run, serves calls that need no window. Expected texts are Hermes's own
 * messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;
using static Harness;

public class Jobs : IClassFixture<Harness> {
 readonly Harness h; readonly System.Windows.Forms.Form hermes;
 /// <summary>
 /// xUnit builds a new Jobs for each test, so each test gets its own second form. It is made on the
 /// UI thread because it is a Windows Forms control.
 /// </summary>
 public Jobs(Harness harness){h=harness;hermes=h.Ui(()=>Make(Folder()));}

 /// <summary>
 /// Surrounding spaces are trimmed and a full URL is kept. A bare host or host:port becomes https
 /// with a root path, and words become a DuckDuckGo search with the space encoded as %20.
 /// </summary>
 [Fact] public void Target_KeepsUrlsGivesHostsHttpsAndSearchesWords(){
  Assert.Equal("http://127.0.0.1:8080/a?b=1",Call(hermes,"Target"," http://127.0.0.1:8080/a?b=1 "));
  Assert.Equal("https://ejemplo.es/",Call(hermes,"Target","ejemplo.es"));
  Assert.Equal("https://localhost:5000/",Call(hermes,"Target","localhost:5000"));
  Assert.Equal("https://duckduckgo.com/?q=hola%20mundo",Call(hermes,"Target","hola mundo"));}

 /// <summary>
 /// A new folder shows the profile list Hermes writes on construction: one group/role per line, in
 /// this order.
 /// </summary>
 [Fact] public void Constructor_WritesTheFiveDefaultProfiles(){
  var dir=Folder();h.Ui(()=>Make(dir));
  Assert.Equal(new[]{"Nodesk/Administrador","Nodesk/Cajero","Nodesk/Cliente","Validate/Empresa","Trato/Administrador"},File.ReadAllLines(Path.Combine(dir,"perfiles.txt")));}

 /// <summary>
 /// Covers initialize, the six tool names in tools/list, and the -32601 error for an unknown
 /// method. It also covers pagina refusing while nothing is shared, and no answer for a message
 /// without id.
 /// </summary>
 [Fact] public void Rpc_AnswersTheProtocolAndItsErrors(){
  Func<object,string> rpc=m=>h.Rpc(m,hermes);
  Assert.Contains("\"serverInfo\":{\"name\":\"hermes\"",rpc(new{jsonrpc="2.0",id=1,method="initialize"}));
  var tools=rpc(new{jsonrpc="2.0",id=2,method="tools/list"});
  foreach(var t in new[]{"video_editar","video_exportar","video_estado","pagina","diagnostico","abrir_ruta"})Assert.Contains("\"name\":\""+t+"\"",tools);
  Assert.Contains("\"code\":-32601",rpc(new{jsonrpc="2.0",id=3,method="borrar"}));
  Assert.Contains("Comparte la pestaña desde Inspección.",rpc(new{jsonrpc="2.0",id=4,method="tools/call",@params=new{name="pagina"}}));
  Assert.Null(rpc(new{jsonrpc="2.0",method="notifications/initialized"}));}

 [Fact] public void Start_OpensTheWindowOnTheShellWithAPersonalTab(){
  Assert.Equal("Hermes Navegador",h.Ui(()=>h.Form.Text));
  Assert.Equal("Personal",Get(h.Pages[0],"label"));}

 /// <summary>
 /// The server answers /falta with 404, so the second load must log a failure and set the tab's
 /// error. Going back must clear the error and show the web view again.
 /// </summary>
 [Fact] public void Browse_LoadsShowsFailuresAndGoesBack(){
  h.Send("private");var p=h.Go(h.Page("/uno"));
  Assert.Contains("Página cargada · HTTP 200",h.Log(p));
  h.Go(h.Page("/falta"),"No se pudo cargar");
  Assert.StartsWith("No se pudo cargar la página",(string)Get(p,"error"));
  h.Send("back");h.Until(()=>h.Url(p)==h.Page("/uno")&&(string)Get(p,"error")==""&&h.Ui(()=>((System.Windows.Forms.Control)Get(p,"web")).Visible));}

 /// <summary>
 /// Closing a tab makes the last one active. Served pages carry a target _blank link, and clicking
 /// it must add one active tab on /otra in the opener's profile.
 /// </summary>
 [Fact] public void Tabs_NewPrivateCloseAndLinksOpenInTheSameProfile(){
  h.Send("profile","Validate/Empresa");var first=h.Active;
  h.Send("new");Assert.NotSame(first,h.Active);Assert.Equal("Validate/Empresa",Get(h.Active,"profile"));
  h.Send("private");Assert.Equal("Temporal",Get(h.Active,"label"));Assert.True((bool)Get(h.Active,"temp"));
  h.Send("close");Assert.Same(h.Pages.Last(),h.Active);
  var p=h.Go(h.Page("/enlace"));var count=h.Pages.Count;
  h.Script(p,"document.querySelector('a[target]').click()");
  h.Until(()=>h.Pages.Count==count+1&&h.Active!=p&&h.Url(h.Active)==h.Page("/otra"));Assert.Equal("Validate/Empresa",Get(h.Active,"profile"));}

 /// <summary>
 /// A name without a slash and a name already listed must change neither the tabs nor the file. A
 /// cookie set under Banco/Auditor must be absent in the Trato group's tab, which opens as
 /// Trato/Administrador.
 /// </summary>
 [Fact] public void Profiles_AddRejectAndKeepCookiesApart(){
  var file=Path.Combine(h.Root,"datos","perfiles.txt");
  h.Send("add","Banco/Auditor");Assert.Equal("Banco/Auditor",File.ReadAllLines(file).Last());Assert.Equal("Banco/Auditor",Get(h.Active,"profile"));
  var count=h.Pages.Count;foreach(var bad in new[]{"sin barra","Banco/Auditor"})h.Send("add",bad);
  Assert.Equal(count,h.Pages.Count);Assert.Single(File.ReadAllLines(file),"Banco/Auditor");
  var a=h.Go(h.Page("/galleta"));h.Script(a,"document.cookie='sesion=banco'");Assert.Contains("sesion=banco",h.Script(a,"document.cookie"));
  h.Send("group","Trato");Assert.Equal("Trato/Administrador",Get(h.Active,"profile"));
  Assert.Equal("\"\"",h.Script(h.Go(h.Page("/galleta")),"document.cookie"));}

 /// <summary>
 /// Comparing from Nodesk/Cajero shows all three Nodesk roles at once, each loading the same URL.
 /// The focus action picks one by its id, and single leaves one visible.
 /// </summary>
 [Fact] public void Compare_OpensTheGroupsRolesSideBySide(){
  h.Send("profile","Nodesk/Cajero");var url=h.Page("/comparar");h.Send("compare",url);
  var shown=h.Ui(()=>((IEnumerable<object>)Get(h.Form,"visible")).ToList());
  Assert.True((bool)h.Ui(()=>Get(h.Form,"compare")));
  Assert.Equal(new[]{"Nodesk/Administrador","Nodesk/Cajero","Nodesk/Cliente"},shown.Select(p=>Get(p,"profile")));
  h.Until(()=>shown.All(p=>h.Url(p)==url&&h.Log(p).Any()));
  h.Send("focus",(string)Get(shown[2],"id"));Assert.Same(shown[2],h.Active);
  h.Send("single");Assert.False((bool)h.Ui(()=>Get(h.Form,"compare")));Assert.Single(h.Ui(()=>((IEnumerable<object>)Get(h.Form,"visible")).ToList()));}

 /// <summary>
 /// Each served page loads an image from /falta, so with inspection on, the log gains a 404 entry
 /// naming the request's method.
 /// </summary>
 [Fact] public void Inspection_LogsFailedResponsesWithTheirMethod(){
  h.Send("private");h.Send("inspect");var p=h.Go(h.Page("/recurso"));
  h.Until(()=>h.Log(p).Contains("HTTP 404 · GET"));h.Send("inspect");}

 /// <summary>
 /// Harness sends example.com to a closed local port. The probe is only required to end unconfirmed
 /// and never to log a verified connection.
 /// </summary>
 [Fact] public void InternetProbe_WithoutInternetIsNotConfirmed(){
  h.Send("internet");var p=h.Active;Assert.Equal("Prueba de Internet",Get(p,"profile"));
  h.Until(()=>h.Log(p).Any(x=>x.StartsWith("Prueba sin confirmar · ")));Assert.DoesNotContain(h.Log(p),x=>x.StartsWith("Internet verificado"));}

 [Fact] public void Studio_EditsAndExportsTheVideoForTheAgent(){
  // The studio tab must show the estudio.html path from Harness. The finally block sends share
  // again even when an assertion fails.
  h.Send("studio");var p=h.Active;Assert.Equal(new Uri(Studio).AbsoluteUri,h.Url(p));h.Until(()=>h.Log(p).Any());
  h.Send("share");
  try{
   var project=Json.Deserialize<Dictionary<string,object>>(h.Tool("video_editar",new{titulo="Demostración",duracion=1}));
   Assert.Equal("Demostración",project["titulo"]);Assert.Equal(1,project["duracion"]);
   Assert.Equal("El Estudio solo admite herramientas de video.",h.Tool("pagina"));
   Assert.Contains("Formato no válido",h.Tool("video_editar",new{aspecto="4:3"}));
   Assert.Contains("renderizando",h.Tool("video_exportar"));
   // Export continues after the call returns. The loop polls video_estado until estado leaves
   // renderizando, then expects listo and a positive byte count.
   Dictionary<string,object> state=null;h.Until(()=>(string)(state=Json.Deserialize<Dictionary<string,object>>(h.Tool("video_estado")))["estado"]!="renderizando");
   Assert.Equal("listo",state["estado"]);Assert.True(Convert.ToInt32(state["bytes"])>0);}
  finally{h.Send("share");}}

 /// <summary>
 /// With /uno shared, the agent gets the page's title and link text, its load log, and navigation
 /// to paths on the same origin. A protocol-relative path to another host is refused.
 /// </summary>
 [Fact] public void Sharing_GivesTheAgentOnlyTheSharedOrigin(){
  h.Send("profile","Nodesk/Administrador");var p=h.Go(h.Page("/uno"));h.Send("share");
  Assert.Contains("Hermes /uno",h.Tool("pagina"));Assert.Contains("Otra",h.Tool("pagina"));
  Assert.Contains("Página cargada · HTTP 200",h.Tool("diagnostico"));
  Assert.Equal("Navegación solicitada",h.Tool("abrir_ruta",new{ruta="/otra"}));h.Until(()=>h.Url(p)==h.Page("/otra"));
  Assert.Equal("La ruta debe pertenecer al sitio compartido",h.Tool("abrir_ruta",new{ruta="//otro.host/x"}));
  Assert.Equal("Herramienta desconocida",h.Tool("borrar"));
  h.Go("http://localhost:"+h.Http+"/uno");
  Assert.Equal("Comparte la pestaña desde Inspección.",h.Tool("pagina"));}

 [Fact] public void Vault_CreatesLocksRefusesSavesAndFills(){
  // vault-folder.txt points the vault at a new temporary folder. Answers supplies the passphrase,
  // username and password dialogs that the Harness timer accepts.
  var vault=Folder();File.WriteAllText(Path.Combine(h.Root,"datos","vault-folder.txt"),vault);
  h.Answers["Crear frase"]=h.Answers["Repetir"]=h.Answers["Desbloquear"]="frase de doce";h.Answers["Usuario"]="ana";h.Answers["Contraseña"]="secreta";
  h.Send("profile","Validate/Empresa");var p=h.Go(h.Page("/acceso",true));
  h.Send("unlock");h.Until(()=>h.Ui(()=>Get(h.Form,"vaultKey"))!=null);Assert.True(File.Exists(Path.Combine(vault,"HermesVault","vault-v1")));
  h.Send("lock");Assert.Null(h.Ui(()=>Get(h.Form,"vaultKey")));
  h.Answers["Desbloquear"]="frase equivocada";
  // UnlockVault is invoked by reflection, so its exception comes wrapped in
  // TargetInvocationException and the message is read from the inner one.
  Assert.Equal("Frase incorrecta",h.Ui(()=>{try{Call(h.Form,"UnlockVault");return "";}catch(TargetInvocationException e){return e.InnerException.Message;}}));
  h.Answers["Desbloquear"]="frase de doce";
  // Saving the login must write exactly one .hv file.
  h.Send("savepw");h.Until(()=>Directory.GetFiles(Path.Combine(vault,"HermesVault"),"*.hv").Length==1);
  var fields="[...document.querySelectorAll('input')].map(i=>i.value).join('|')";
  // After a reload, and again after lock, form reset and unlock, the saved username and password
  // must refill the fields. A tab of another profile must get them empty.
  h.Send("reload");h.Until(()=>h.Script(p,fields)=="\"ana|secreta\"");
  h.Send("lock");h.Script(p,"document.forms[0].reset()");h.Send("unlock");h.Until(()=>h.Script(p,fields)=="\"ana|secreta\"");
  h.Send("profile","Nodesk/Cliente");Assert.Equal("\"|\"",h.Script(h.Go(h.Page("/acceso",true)),fields));}
}
