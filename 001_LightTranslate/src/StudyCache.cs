/*
 * Keeps recent string results in a bounded most-recently-used cache and checks a release manifest
 * for a newer build of one edition. The cache pairs a dictionary for lookup with a linked list for
 * recency under one lock, and an epoch counter lets callers drop results fetched before a Clear.
 * Check downloads the manifest, rejects it unless IsValid passes, then Interpret compares its
 * version with the built-in one through IsNewer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Threading;

namespace LightTranslate
{
 /// <summary>Small in-memory LRU cache of string results.</summary>
 public sealed class StudyCache
 {
  /// <summary>
  /// The dictionary and list always hold the same nodes; the list head is the most recently used
  /// entry and the tail is evicted first.
  /// </summary>
  private readonly int capacity; private int epoch; private readonly Dictionary<string,LinkedListNode<Entry>> entries=new Dictionary<string,LinkedListNode<Entry>>(); private readonly LinkedList<Entry> order=new LinkedList<Entry>(); private readonly object sync=new object();
  public StudyCache(int limit){capacity=limit;} public int Epoch{get{lock(sync)return epoch;}} public int Count{get{lock(sync)return entries.Count;}}
  /// <summary>
  /// Length prefixes keep ("ab","c") as "2:ab1:c" apart from ("a","bc") as "1:a2:bc"; a null part
  /// counts as empty.
  /// </summary>
  public static string Key(params string[] parts){var raw=new StringBuilder();foreach(var p in parts){var x=p ?? "";raw.Append(x.Length).Append(':').Append(x);}using(var sha=SHA256.Create())return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToString())));}
  /// <summary>
  /// A hit moves the node to the head, so reads also protect an entry from eviction.
  /// </summary>
  public bool TryGet(string key,out string value){lock(sync){LinkedListNode<Entry> node;if(!entries.TryGetValue(key,out node)){value=null;return false;}order.Remove(node);order.AddFirst(node);value=node.Value.Value;return true;}}
  /// <summary>
  /// Callers read Epoch before starting work and pass it here; if Clear ran meanwhile the epochs
  /// differ and the result is dropped. Adding past capacity evicts from the tail.
  /// </summary>
  public void Put(string key,string value,int expectedEpoch){lock(sync){if(expectedEpoch!=epoch)return;LinkedListNode<Entry> node;if(entries.TryGetValue(key,out node)){node.Value.Value=value;order.Remove(node);order.AddFirst(node);return;}node=new LinkedListNode<Entry>(new Entry{Key=key,Value=value});entries.Add(key,node);order.AddFirst(node);while(entries.Count>capacity){var last=order.Last;entries.Remove(last.Value.Key);order.RemoveLast();}}}
  public void Clear(){lock(sync){epoch++;entries.Clear();order.Clear();}}
  private sealed class Entry{public string Key;public string Value;}
 }

 /// <summary>Detects a web release whose latest.json declares this exact edition newer than us.</summary>
 public static class UpdateChecker
 {
  public const string LatestUrl="https://app-site.example/downloads/latest.json";
  public const string DownloadPage="https://app-site.example/#download";

  /// <summary>Fetches the entry for this build's edition and judges it. Null means "nothing to report".</summary>
  public static async Task<Release> Check(string edition,CancellationToken token)
  {
   ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
   // With redirects off, a 3xx reply is not a success status and is reported as an error instead
   // of followed.
   using(var handler=new HttpClientHandler{AllowAutoRedirect=false})
   using(var http=new HttpClient(handler))
   {
    http.Timeout=TimeSpan.FromSeconds(15); http.MaxResponseContentBufferSize=64*1024;
    using(var message=await http.GetAsync(LatestUrl,token))
    {
     if(!message.IsSuccessStatusCode)throw new HttpRequestException("latest.json 返回 "+(int)message.StatusCode);
     var json=await message.Content.ReadAsStringAsync();
     if(!IsValid(json,edition))throw new FormatException("latest.json 格式不正确");
     // A valid manifest whose version is not newer yields null, while network, status and format
     // problems throw.
     return Interpret(json,edition,"0.7.0");
    }
   }
  }

  /// <summary>True only when the manifest is a dictionary carrying this edition with a readable version.</summary>
  public static bool IsValid(string json,string edition)
  {
   try
   {
    var all=new JavaScriptSerializer().Deserialize<Dictionary<string,Object>>(json);
    object node;
    // A version stored as a JSON number is not a string, so Text returns null and the manifest is
    // rejected.
    return all!=null && all.TryGetValue(edition,out node) && node is Dictionary<string,Object> && Text((Dictionary<string,Object>)node,"version")!=null;
   }
   catch{return false;}
  }

  /// <summary>A newer release for <paramref name="edition"/>, or null when none should be shown.</summary>
  public static Release Interpret(string json,string edition,string current)
  {
   Dictionary<string,Object> all;
   try{all=new JavaScriptSerializer().Deserialize<Dictionary<string,Object>>(json);}
   catch{return null;}
   object node;
   if(all==null || !all.TryGetValue(edition,out node))return null;
   var entry=node as Dictionary<string,Object>; if(entry==null)return null;
   var version=Text(entry,"version");
   if(!IsNewer(version,current))return null;
   var notes=Text(entry,"notes")??""; if(notes.Length>120)notes=notes.Substring(0,120)+"…";
   return new Release{Version=version,Display=Text(entry,"display")??version,Notes=notes};
  }

  // JavaScriptSerializer hands back object rather than string for a JSON string, so the
  // cast has to happen here or every caller repeats it.
  private static string Text(Dictionary<string,Object> d,string key){object v; return d.TryGetValue(key,out v) ? v as string : null;}

  /// <summary>True when <paramref name="remote"/> is strictly newer than <paramref name="local"/>. Quiet on bad input.</summary>
  public static bool IsNewer(string remote,string local)
  {
   Version r,l;
   return Parse(remote,out r) && Parse(local,out l) && r>l;
  }

  // Accepts 0.7, 0.7.0.2, 0.7.0 — anything else is rejected rather than mis-ranked.
  private static bool Parse(string text,out Version v)
  {
   v=null; if(String.IsNullOrEmpty(text))return false;
   var parts=new List<String>(text.Trim().Split('.')); if(parts.Count>4)return false;
   while(parts.Count<3)parts.Add("0");
   return Version.TryParse(String.Join(".",parts),out v);
  }

  /// <summary>Lands on the official download page. Never downloads or executes anything itself.</summary>
  public static void OpenDownloadPage(){try{Process.Start(new ProcessStartInfo(DownloadPage){UseShellExecute=true});}catch{}}

  public class Release{public string Version;public string Display;public string Notes;}
 }
}
