/*
 * Runs either the tray translator or one of four diagnostic modes, chosen by the first
 * command-line argument; each diagnostic mode writes its exception to a file beside the executable
 * and sets exit code 1. Config keeps account settings as JSON under local application data and
 * stores the sign-in code only in DPAPI-protected form. CloudTransport sends one request at a
 * time. It answers repeated payloads from a shared cache. It keeps a stable request id per
 * payload, so that a retry after a failure reuses the id until a success or a non-409 error clears
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using System.Linq;
using System.Windows.Forms;

namespace LightTranslate {
 public static class Program {
  /// <summary>
  /// Called before any window is created so that window and screenshot sizes are in physical
  /// pixels.
  /// </summary>
  [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
  [DllImport("user32.dll", SetLastError=true)] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
  /// <summary>
  /// The integration test compares against this sentence to decide which case gets the refinement
  /// check.
  /// </summary>
  public const string Example="Tangential component of the magnetic field intensity vector H is continuous, but the tangential component of magnetic flux density vector B is not continuous across a surface of discontinuity separating two conducting media";
  /// <summary>
  /// Only args[0] is examined, and every diagnostic mode returns before the mutex, so diagnostics
  /// can run while the tray app is already open.
  /// </summary>
  [STAThread] public static void Main(string[] args){
   if(args.Length>0 && args[0]=="--precision-test"){
    try{PrecisionTest();}catch(Exception x){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"precision-error.txt"),x.ToString());Environment.ExitCode=1;}
    return;
   }
   if(args.Length>0 && args[0]=="--ui-preview"){
    try{SetProcessDPIAware();Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);UiPreview.Save(args.Length>1?args[1]:AppDomain.CurrentDomain.BaseDirectory);}
    catch(Exception x){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"ui-preview-error.txt"),x.ToString());Environment.ExitCode=1;}
    return;
   }
   if(args.Length>0 && args[0]=="--self-test"){
    try{SelfTest();}catch(Exception x){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test.txt"),x.ToString());Environment.ExitCode=1;}
    return;
   }
   if(args.Length>0 && args[0]=="--integration-test"){
    try{IntegrationTest();}
    catch(Exception x){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"integration-error.txt"),x.ToString());Environment.ExitCode=1;}
    return;
   }
   // The using block holds the mutex for the whole message loop; a second instance finds created
   // false, shows a notice and exits.
   bool created;using(new System.Threading.Mutex(true,"Local\\LightTranslateOnline-202609",out created)){
    if(!created){MessageBox.Show("轻译已在运行，请在右下角托盘中打开。");return;}
    SetProcessDPIAware();
    // Forces TLS 1.2 for the normal run, since .NET 4.5 does not enable it by default.
    System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Both flags test args[0], so at most one of them is true.
    Application.Run(new App(args.Length>0 && args[0]=="--demo",args.Length>0 && args[0]=="--live-example"));
   }
  }
  /// <summary>
  /// Sends three real selections through Engine: the full example sentence, one of its words, and
  /// an ambiguous word in context. Each must yield at least one valid alignment. Only the full
  /// sentence must map "切向" back to "Tangential" case-insensitively, and the word cases must
  /// translate to at most 12 characters.
  /// </summary>
  static void IntegrationTest(){
   var cfg=Config.Load();
   var cases=new[]{
    new Selection{Text=Example,Context=Example},
    new Selection{Text="Tangential",Context=Example},
    new Selection{Text="bank",Context="They sat on the bank of the river and watched the water flow."}};
   var rows=new List<object>();
   foreach(Selection s in cases){
    var sw=Stopwatch.StartNew();
    Answer a=Engine.Translate(cfg,s,CancellationToken.None,null).GetAwaiter().GetResult();
    var pairs=Engine.Align(s.Text,a);
    if(pairs.Count==0)throw new Exception("No valid alignments: "+s.Text);
    string refined="";
    if(s.Text==Example){
     refined=Engine.Match(cfg,s.Text,a.translation,"切向",CancellationToken.None,s.Context).GetAwaiter().GetResult();
     if(!string.Equals(refined,"Tangential",StringComparison.OrdinalIgnoreCase))throw new Exception("Tangential refinement failed: "+refined);
    } else if(a.translation.Length>12)throw new Exception("Word translation too long");
    rows.Add(new{seconds=sw.Elapsed.TotalSeconds,source=s.Text,context=s.Context,result=a,validAlignments=pairs.Count,refinedTangential=refined});
    // The results file is rewritten after each case, so rows already finished survive a later
    // exception; PrecisionTest and SelfTest read it.
    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json"),new JavaScriptSerializer().Serialize(rows),Encoding.UTF8);
   }
  }
  /// <summary>
  /// Depends on the JSON written by IntegrationTest and uses only its first row, which holds the
  /// full example sentence.
  /// </summary>
  static void PrecisionTest(){
   var js=new JavaScriptSerializer();
   var cache=(object[])js.DeserializeObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json")));
   var item=(Dictionary<string,object>)cache[0];
   Answer a=js.Deserialize<Answer>(js.Serialize(item["result"]));
   string source=(string)item["source"],context=(string)item["context"];
   var cfg=Config.Load();
   // This process holds no receipt for the stored answer: bind its job as the receipt for it.
   CloudTransport.Cache.Put(CloudTransport.ReceiptKey(cfg,source,context,a.translation),a.job,CloudTransport.Cache.Epoch);
   var rows=new List<object>();
   var spans=new List<Span>();
   string[] words={"Tangential","tangential","component","continuous"};
   foreach(string w in words){
    // Ordinal, case-sensitive search: "Tangential" finds the sentence start, while "tangential"
    // finds the later lowercase occurrence, so the two spans must differ.
    int start=source.IndexOf(w,StringComparison.Ordinal);
    Span s=Engine.MatchEnglish(cfg,source,a.translation,start,w.Length,CancellationToken.None,context).GetAwaiter().GetResult();
    if(s==null)throw new Exception("No match: "+w);
    string zh=a.translation.Substring(s.T,s.TL);
    // A Chinese span longer than 8 characters counts as an overly broad match.
    if(s.TL>8)throw new Exception("Overly broad match: "+w+" -> "+zh);
    if(w.Equals("tangential",StringComparison.OrdinalIgnoreCase) && zh!="切向")throw new Exception("Incorrect Tangential match");
    if(w=="component" && zh!="分量")throw new Exception("Incorrect component match");
    if(w=="continuous" && s.T!=a.translation.IndexOf("连续"))throw new Exception("Wrong continuous occurrence");
    spans.Add(s);rows.Add(new{english=w,chinese=zh,sourceStart=s.S,targetStart=s.T});
   }
   if(spans[0].T==spans[1].T)throw new Exception("Repeated word collapsed");
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   using(var popup=new Popup(()=>{})){
    popup.Reset(source);popup.Render(a);popup.Show();Application.DoEvents();
    // The first 10 source characters are exactly "Tangential"; this source selection must not
    // leave the target selection painted in HighlightBack.
    popup.Source.Select(0,10);if(popup.Target.SelectionBackColor==Popup.HighlightBack)throw new Exception("Broad match still highlighted");
    popup.Exact(spans[0]);if(popup.Target.SelectedText!="切向")throw new Exception("UI selection mismatch");
    using(var image=new Bitmap(popup.Width,popup.Height)){
     using(var g=Graphics.FromImage(image)){IntPtr hdc=g.GetHdc();try{PrintWindow(popup.Handle,hdc,2);}finally{g.ReleaseHdc(hdc);}}
     image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"精确选词效果.png"));
    }
    popup.Hide();
   }
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"精确选词测试.json"),js.Serialize(rows),Encoding.UTF8);
  }
  /// <summary>
  /// Offline checks. In "tangential component, tangential field", occurrence 1 of "tangential"
  /// starts at 22, and occurrence 1 of "切向" in "切向分量，切向磁场" starts at 5. The "missing" pair has no
  /// source match and must be dropped, leaving 2 pairs.
  /// </summary>
  static void SelfTest(){
   var answer=new Answer{translation="切向分量，切向磁场",alignments=new List<Pair>{new Pair{source="tangential",target="切向"},new Pair{source="tangential",target="切向",sourceOccurrence=1,targetOccurrence=1},new Pair{source="missing",target="切向"}}};
   var pairs=Engine.Align("tangential component, tangential field",answer);
   if(pairs.Count!=2||pairs[1].S!=22||pairs[1].T!=5)throw new Exception("alignment failed");
   // An empty needle or a negative occurrence must give -1.
   if(Engine.Occurrence("abc","",0)!=-1||Engine.Occurrence("abc","a",-1)!=-1)throw new Exception("invalid span accepted");
   var cfg=new Config();
   // A new Config must start with no account token, no auto-translate and no upload consent.
   if(!string.IsNullOrEmpty(cfg.ProtectedAccountToken)||cfg.AutoTranslate||cfg.UploadConsent)throw new Exception("Unsafe online defaults");
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   using(var popup=new Popup(()=>{})){
    popup.Reset("Tangential component of the magnetic field intensity vector H is continuous.");
    popup.Render(new Answer{translation=
     "磁场强度矢量 H 的切向分量是连续的。",
     alignments=new List<Pair>{
      new Pair{source="Tangential",target="切向"},new Pair{source="component",target="分量"},new Pair{source="magnetic field intensity",target="磁场强度"},
      new Pair{source="vector",target="矢量"},new Pair{source="H",target="H"},new Pair{source="is continuous",target="是连续的"}},
     note="离线演示：选中“切向”查看 Tangential。"});
    string cache=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"真实翻译测试.json");
    // When a live result is cached, the popup is re-rendered with it, so the screenshot shows real
    // output instead of the offline demo.
    if(File.Exists(cache)){
     var js=new JavaScriptSerializer();
     var items=(object[])js.DeserializeObject(File.ReadAllText(cache));
     var first=(Dictionary<string,object>)items[0];
     popup.Reset((string)first["source"]);popup.Render(js.Deserialize<Answer>(js.Serialize(first["result"])));
    }
    popup.Show();
    Application.DoEvents();
    popup.Target.Select(popup.Target.Text.IndexOf("切向"),2);
    Application.DoEvents();
    // Selecting "切向" and refining with "Tangential" must leave the target selection in
    // HighlightBack.
    popup.Refine("Tangential",popup.Target.Text.IndexOf("切向"),2);
    if(popup.Target.SelectionBackColor!=Popup.HighlightBack)throw new Exception("Chinese selection highlight failed");
    using(var image=new Bitmap(popup.Width,popup.Height)){
     using(var g=Graphics.FromImage(image)){IntPtr hdc=g.GetHdc();try{PrintWindow(popup.Handle,hdc,2);}finally{g.ReleaseHdc(hdc);}}
     image.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"preview.png"));
    }
    popup.Hide();
   }
   File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"self-test.txt"),
    "PASS: repeated-word alignment, invalid-span rejection, safe online defaults, Chinese selection highlight, popup rendering.\r\nLive cloud translation requires a configured service.\r\nCross-application selection compatibility requires on-device user trial.\r\n");
  }
 }
 /// <summary>
 /// Serialized whole by JavaScriptSerializer. Token carries ScriptIgnore, so only the protected
 /// form ever reaches disk.
 /// </summary>
 public class Config{
  public const string Website="https://translate-service.example";
  static public string PathName{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"QingyiOnline","account-settings.json");}}
  public string ProtectedAccountToken="";
  public string AccountId="";
  public bool AutoTranslate=false;
  public bool UploadConsent=false;
  public bool PrivacyMode=false;
  public bool CheckUpdates=true;
  public List<string> ExcludedApps=AppFilter.DefaultList();
  [ScriptIgnore]
  public string Token{get{
   if(string.IsNullOrEmpty(ProtectedAccountToken)) return "";
   return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedAccountToken),null,DataProtectionScope.CurrentUser));}}
  /// <summary>
  /// An empty value clears the stored code instead of protecting an empty string.
  /// </summary>
  public void SetToken(string value){
   ProtectedAccountToken=string.IsNullOrEmpty(value)?"":Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser));
  }
  /// <summary>
  /// Token first, then consent. Call runs this before any network work, so neither condition can be
  /// skipped.
  /// </summary>
  public void Validate(){
   if(string.IsNullOrEmpty(ProtectedAccountToken))throw new Exception("请打开设置，使用官网的一次性连接码连接账号，无需 API Key。");
   if(!UploadConsent)throw new Exception("请先在设置中同意向轻译及 DeepSeek 发送文字。");
  }
  public void Save(){
   Directory.CreateDirectory(Path.GetDirectoryName(PathName));
   File.WriteAllText(PathName,new JavaScriptSerializer().Serialize(this),Encoding.UTF8);
  }
  /// <summary>
  /// A missing, unreadable or null-deserializing file falls back to defaults without reporting it.
  /// </summary>
  public static Config Load(){
   try{return new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(PathName))??new Config();}
   catch{return new Config();}
  }
 }
 public static class CloudTransport{
  public class ServiceError:Exception{public int Status;public ServiceError(string m,int s):base(m){Status=s;}}
  /// <summary>
  /// Replaceable for tests. Redirects are not followed, so a 3xx reply is not a success status and
  /// surfaces as a ServiceError.
  /// </summary>
  internal static Func<System.Net.Http.HttpMessageHandler> HandlerFactory=()=>new System.Net.Http.HttpClientHandler{AllowAutoRedirect=false};
  public static readonly StudyCache Cache=new StudyCache(1000);
  /// <summary>
  /// Allows one request in flight per process. Because the cache is checked inside the lock, a
  /// duplicate call waiting here is served from the cache once the first one finishes.
  /// </summary>
  static readonly System.Threading.SemaphoreSlim serial=new System.Threading.SemaphoreSlim(1,1);
  /// <summary>
  /// Maps a cache key to the request id sent for it. The id stays through a 409 so a retry sends
  /// the same id; it is removed on success or any other error. The whole map is cleared once it
  /// reaches 1000 keys.
  /// </summary>
  static readonly Dictionary<string,string> pending=new Dictionary<string,string>();
  public static long Requests=0,CacheHits=0;
  /// <summary>
  /// Null becomes empty, and text longer than 1600 characters keeps only its first 1600.
  /// </summary>
  public static string Context(string s){s=s??"";return s.Length>1600?s.Substring(0,1600):s;}
  /// <summary>
  /// The key includes the protected token, so different accounts get different receipts for the
  /// same text.
  /// </summary>
  public static string ReceiptKey(Config c,string source,string context,string translation){
   return StudyCache.Key(c.ProtectedAccountToken,"receipt",source,Context(context),translation);}
  public static async Task<string> Call(Config c,Dictionary<string,object> payload,CancellationToken token){
   c.Validate();token.ThrowIfCancellationRequested();
   // The key is built from the payload before the id is added, so retries of the same payload
   // share one key and one pending id.
   var key=StudyCache.Key(c.ProtectedAccountToken,"qingyi-v1",new JavaScriptSerializer().Serialize(payload));
   // The epoch is read before waiting on the semaphore and is passed to Put with the response.
   int epoch=Cache.Epoch;
   await serial.WaitAsync(token);
   try{
    string cached;if(Cache.TryGet(key,out cached)){Interlocked.Increment(ref CacheHits);return cached;}
    string id;if(!pending.TryGetValue(key,out id)){if(pending.Count>=1000)pending.Clear();id=Guid.NewGuid().ToString("N");pending[key]=id;}
    // The payload is copied so the caller's dictionary never receives the id.
    var body=new Dictionary<string,object>(payload);body["id"]=id;
    try{
     Interlocked.Increment(ref Requests);
     string response=await Http(c,"/api/app/translate",body,token);
     pending.Remove(key);
     // If cancelled after the reply arrived, the pending id is already gone and nothing is cached.
     token.ThrowIfCancellationRequested();
     Cache.Put(key,response,epoch);return response;
    }catch(ServiceError e){if(e.Status!=409)pending.Remove(key);throw;}
   }finally{serial.Release();}
  }
  /// <summary>
  /// Decryption failure of the stored code is reported as a reconnect request instead of the raw
  /// cryptographic error.
  /// </summary>
  public static async Task<string> Http(Config c,string path,object body,CancellationToken token){string t="";try{t=c.Token;}catch{throw new Exception("本机账号凭据无法解密，请重新连接账号。");}
   // The diagnostic modes return before Main enables TLS 1.2, so every service call adds it here.
   System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;
   using(var handler=HandlerFactory()){
   using(var http=new System.Net.Http.HttpClient(handler)){
   // Requests give up after 90 seconds, and response bodies over 1 MiB make HttpClient fail.
   http.Timeout=TimeSpan.FromSeconds(90);http.MaxResponseContentBufferSize=1048576;
   // The connect endpoint is always sent without the bearer header; a null body makes the request
   // a GET.
   if(path!="/api/app/connect" && !string.IsNullOrEmpty(t))http.DefaultRequestHeaders.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",t);
   var method = body==null?System.Net.Http.HttpMethod.Get:System.Net.Http.HttpMethod.Post;
   using(var req=new System.Net.Http.HttpRequestMessage(method,Config.Website+path)){
   if(body!=null)req.Content=new System.Net.Http.StringContent(new JavaScriptSerializer().Serialize(body),Encoding.UTF8,"application/json");
   using(var response=await http.SendAsync(req,System.Net.Http.HttpCompletionOption.ResponseContentRead,token)){
   string data=await response.Content.ReadAsStringAsync();
   if(!response.IsSuccessStatusCode){
    string msg="轻译服务暂时无法连接，请稍后重试。";
    // Uses the service's "error" text when the body is JSON with a string "error" field; otherwise
    // the generic message stays.
    try{var m=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(data);if(m.ContainsKey("error")&&m["error"] is string)msg=(string)m["error"];}catch{}
    throw new ServiceError(msg,(int)response.StatusCode);
   }
   // A success body is parsed only so that non-JSON content throws here; the raw string is
   // returned and cached.
   new JavaScriptSerializer().DeserializeObject(data);return data;}}}}
  }
 }
}
