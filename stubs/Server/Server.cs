// Stand-in for the update server, for trying and testing the repair tool on this machine. It
// publishes a folder of launcher files as a manifest signed with private-key.xml, the private half
// of src/trust.json's publicXml, and serves it and each file's gzip on trust.json's baseUrl.
// Usage: Server.exe FOLDER VERSION; it runs until stopped.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Reflection;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Collections.Generic;

public class Server {
    static JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = 500000 };
    static Dictionary<string,object> Trust = (Dictionary<string,object>)J.DeserializeObject(Resource("trust.json"));
    /// <summary>The gzip of each published file, by the SHA-256 of that gzip.</summary>
    static Dictionary<string,byte[]> Gzips = new Dictionary<string,byte[]>();
    static string Resource(string name){ using(var r=new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(name))) return r.ReadToEnd(); }
    static string Hash(byte[] b){ using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(b)).Replace("-","").ToLowerInvariant(); }
    /// <summary>The manifest of every file under folder, paths relative and '/'-separated.</summary>
    public static Dictionary<string,object> Manifest(string folder,string version){
      var root=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var files=new List<object>();
      foreach(var p in Directory.GetFiles(root,"*",SearchOption.AllDirectories).OrderBy(p=>p,StringComparer.Ordinal)){
        var raw=File.ReadAllBytes(p); var zip=new MemoryStream(); using(var g=new GZipStream(zip,CompressionMode.Compress)) g.Write(raw,0,raw.Length);
        var gz=zip.ToArray(); var gzHash=Hash(gz); Gzips[gzHash]=gz;
        files.Add(new Dictionary<string,object>{{"path",p.Substring(root.Length).Replace(Path.DirectorySeparatorChar,'/')},{"size",raw.Length},{"sha256",Hash(raw)},{"downloadSize",gz.Length},{"downloadSha256",gzHash}}); }
      return new Dictionary<string,object>{{"appId",Trust["appId"]},{"channel",Trust["channel"]},{"platform","win32-x64"},{"version",version},{"files",files}};
    }
    /// <summary>latest.json for manifest m: its exact UTF-8 bytes and their RSA SHA-256 signature, both base64.</summary>
    public static string Latest(Dictionary<string,object> m){
      var payload=new UTF8Encoding(false).GetBytes(J.Serialize(m));
      using(var key=new RSACryptoServiceProvider()){ key.FromXmlString(Resource("private-key.xml")); return J.Serialize(new{payload=Convert.ToBase64String(payload),signature=Convert.ToBase64String(key.SignData(payload,"SHA256"))}); }
    }
    static void Main(string[] args){
      var latest=new UTF8Encoding(false).GetBytes(Latest(Manifest(args[0],args[1])));
      var listener=new HttpListener(); listener.Prefixes.Add(Trust["baseUrl"]+"/"); listener.Start();
      Console.WriteLine("Serving "+args[0]+" as version "+args[1]+" on "+Trust["baseUrl"]);
      while(true){ var c=listener.GetContext(); var path=c.Request.Url.AbsolutePath; byte[] body;
        if(path=="/latest.json") body=latest;
        else if(!path.StartsWith("/files/")||!Gzips.TryGetValue(path.Substring(7),out body)){ c.Response.StatusCode=404; body=new byte[0]; }
        c.Response.ContentLength64=body.Length; c.Response.OutputStream.Write(body,0,body.Length); c.Response.Close(); }
    }
}
