/*
 * Repairs a launcher install folder by downloading a signed file list from a server, comparing
 * each listed file's size and SHA-256 with it, and replacing only the files that differ. Run
 * drives the flow: it resolves the Launcher folder and takes an exclusive lock file in a cache
 * folder. It then fetches and checks the manifest through Manifest, stages gzip downloads through
 * Fetch, Download and Retry, swaps files in through temporary copies and re-checks the whole set.
 * Manifest paths pass Allowed, and Target resolves disk paths so they stay inside the chosen root.
 * Main either runs a self-test of the path and signature checks or shows a form whose background
 * worker calls Run and reports progress through the shared Say delegate.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using System.Diagnostics;
using System.IO.Compression;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Collections.Generic;

internal class Repair {
    /// <summary>
    /// Shared by manifest, ready-marker and result handling; the 500000-character limit sits above
    /// the 400000-byte cap on the downloaded manifest.
    /// </summary>
    static JavaScriptSerializer J = new JavaScriptSerializer { MaxJsonLength = 500000 };
    /// <summary>
    /// Filled by Main from an embedded resource before anything else runs; supplies publicXml,
    /// appId, channel and baseUrl.
    /// </summary>
    static Dictionary<string,object> Trust;
    static string Root;
    /// <summary>
    /// Set by Run; the completion handler checks it for null because Run can fail before assigning
    /// it.
    /// </summary>
    static string Cache;
    /// <summary>
    /// Writes to the console by default; Main rebinds it to the form's log box.
    /// </summary>
    static Action<string> Say = delegate(string s) { Console.WriteLine(s); };
    static string S(Dictionary<string,object> d,string k){ return Convert.ToString(d[k]); }
    static Dictionary<string,object> Obj(object o){ return (Dictionary<string,object>)o; }
    /// <summary>
    /// Lowercase hex without dashes, so it compares directly with the manifest hashes, which must
    /// match ^[a-f0-9]{64}$.
    /// </summary>
    static string Hash(string p){ using(var a=File.OpenRead(p)) using(var h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(a)).Replace("-","").ToLowerInvariant(); }
    /// <summary>
    /// Each '/'-separated segment must start with a letter or digit and use only letters, digits,
    /// space, dot, underscore or hyphen. It must not end in a dot or space and must not be a
    /// reserved device name, with or without extension, so "resources/CON" fails here.
    /// </summary>
    static bool Allowed(string p){
      if(string.IsNullOrEmpty(p)||p.Length>220||p.Contains("\\")||p.Contains(":")) return false;
      var parts=p.Split(new char[]{'/'}); foreach(var s in parts){ if(s=="."||s==".."||!Regex.IsMatch(s,"^[a-zA-Z0-9][a-zA-Z0-9 ._-]*$")||s.EndsWith(".")||s.EndsWith(" ")||Regex.IsMatch(s,"^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)",RegexOptions.IgnoreCase)) return false; }
      // A single-segment path must be one of the fixed root file names; "resources" alone is not
      // among them and fails.
      if(parts.Length==1) return ("TelriTor Test Launcher.exe|chrome_100_percent.pak|chrome_200_percent.pak|d3dcompiler_47.dll|dxcompiler.dll|dxil.dll|version|ffmpeg.dll|icudtl.dat|libEGL.dll|libGLESv2.dll|resources.pak|snapshot_blob.bin|v8_context_snapshot.bin|vk_swiftshader.dll|vk_swiftshader_icd.json|vulkan-1.dll|LICENSE.electron.txt|LICENSES.chromium.html").Split(new char[]{'|'}).Contains(p);
      if(parts[0]=="assets"||parts[0]=="locales") return true;
      // Directly under resources only the listed names pass; deeper paths pass only below
      // resources/assets or resources/app.asar.unpacked, so "resources/x/y" fails.
      if(parts[0]=="resources") return parts.Length==2 ? ("app.asar|default_app.asar|config.test.json|LauncherLink.exe|GatewayChecker.exe|Patcher.exe|SroWindowManager.exe|LauncherUpdater.ps1|LauncherUpdateRunner.exe").Split(new char[]{'|'}).Contains(parts[1]) : (parts[1]=="assets"||parts[1]=="app.asar.unpacked");
      return false;
    }
    /// <summary>
    /// Returns the full path and throws if it leaves root or crosses a reparse point; some callers
    /// use it only for these checks and ignore the result.
    /// </summary>
    static string Target(string root,string p){
      // The trailing separator keeps a sibling folder such as "Launcher2" from passing the prefix
      // check for "Launcher".
      var rootPrefix=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; var full=Path.GetFullPath(Path.Combine(rootPrefix,p.Replace('/',Path.DirectorySeparatorChar)));
      if(!full.StartsWith(rootPrefix,StringComparison.OrdinalIgnoreCase)) throw new Exception("Đường dẫn không hợp lệ.");
      // Also stop planted directory junctions inside the selected game folder.
      var cur=rootPrefix.TrimEnd(Path.DirectorySeparatorChar); if((File.GetAttributes(cur) & FileAttributes.ReparsePoint)!=0) throw new Exception("Không hỗ trợ thư mục liên kết.");
      // Segments not yet on disk are skipped, so a path can be checked before it is created.
      foreach(var part in p.Split(new char[]{'/'})){ cur=Path.Combine(cur,part); if((File.Exists(cur)||Directory.Exists(cur))&&(File.GetAttributes(cur)&FileAttributes.ReparsePoint)!=0) throw new Exception("Không hỗ trợ thư mục liên kết."); }
      return full;
    }
    /// <summary>
    /// The outer JSON holds a base64 payload and signature; the RSA SHA-256 signature is verified
    /// over the raw payload bytes before the payload is parsed, and the inner object is returned.
    /// </summary>
    static Dictionary<string,object> Manifest(string json){
      var r=Obj(J.DeserializeObject(json)); var payload=Convert.FromBase64String(S(r,"payload"));
      // Checked before verification so oversized payloads are never hashed or parsed.
      if(payload.Length>300000) throw new Exception("Manifest quá lớn.");
      using(var pub=new RSACryptoServiceProvider()){ pub.FromXmlString(S(Trust,"publicXml")); if(!pub.VerifyData(payload,"SHA256",Convert.FromBase64String(S(r,"signature")))) throw new Exception("Chữ ký bản cập nhật không hợp lệ."); }
      var m=Obj(J.DeserializeObject(Encoding.UTF8.GetString(payload)));
      Version ignore; if(S(m,"appId")!=S(Trust,"appId")||S(m,"channel")!=S(Trust,"channel")||S(m,"platform")!="win32-x64"||!Version.TryParse(S(m,"version"),out ignore)) throw new Exception("Sai bộ launcher.");
      var files=(object[])m["files"]; if(files.Length<2||files.Length>300) throw new Exception("Danh sách cập nhật không hợp lệ.");
      long total=0; var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // A missing key or non-numeric size throws here, which rejects the manifest like any other
      // bad entry.
      foreach(var f in files){ var d=Obj(f); var p=S(d,"path"); long size=Convert.ToInt64(d["size"]),down=Convert.ToInt64(d["downloadSize"]);
        // Paths are deduplicated case-insensitively; each size must be 1 byte to 300 MiB.
        if(!Allowed(p)||!seen.Add(p)||size<1||size>300L*1024*1024||down<1||down>300L*1024*1024||!Regex.IsMatch(S(d,"sha256"),"^[a-f0-9]{64}$")||!Regex.IsMatch(S(d,"downloadSha256"),"^[a-f0-9]{64}$")) throw new Exception("Tệp cập nhật không hợp lệ."); total+=size; }
      // Unpacked total is capped at 850 MiB, and the two core files must be listed.
      if(total>850L*1024*1024||!seen.Contains("resources/app.asar")||!seen.Contains("TelriTor Test Launcher.exe")) throw new Exception("Bộ launcher không đầy đủ.");
      return m;
    }
    static void Download(string url,string output,long max){
      var req=(HttpWebRequest)WebRequest.Create(url); req.Timeout=30000; req.ReadWriteTimeout=60000; req.AllowAutoRedirect=false; req.Proxy=WebRequest.DefaultWebProxy;
      // Redirects are off, so anything but 200 fails. ContentLength is -1 when unknown and passes
      // this test; the byte count in the loop still enforces max.
      using(var res=(HttpWebResponse)req.GetResponse()) { if(res.StatusCode!=HttpStatusCode.OK||res.ContentLength>max) throw new Exception("Máy chủ chưa gửi được tệp.");
        using(var net=res.GetResponseStream()) using(var o=File.Create(output)){ var b=new byte[128*1024]; long total=0; int n; while((n=net.Read(b,0,b.Length))>0){ total+=n; if(total>max) throw new Exception("Tệp tải vượt kích thước."); o.Write(b,0,n);} } }
    }
    /// <summary>
    /// Up to three attempts, sleeping 1 s then 2 s; the third failure is rethrown. After the first
    /// failure the message shows attempt 2/3.
    /// </summary>
    static void Retry(Action a){ for(int i=1;;i++){ try{a();return;}catch{ if(i>=3)throw; Say("Kết nối gián đoạn, đang thử lại ("+(i+1)+"/3)…"); Thread.Sleep(1000*i);} } }
    /// <summary>
    /// Length is compared before hashing, so a wrong-size file is rejected without reading it.
    /// </summary>
    static bool Good(string p,Dictionary<string,object> f){ return File.Exists(p)&&new FileInfo(p).Length==Convert.ToInt64(f["size"])&&Hash(p)==S(f,"sha256"); }
    static string Fetch(Dictionary<string,object> f){
      // Cache entries are named by the unpacked hash and reused when still valid; the compressed
      // copy is a sibling with .gz appended.
      var raw=Target(Cache,S(f,"sha256")); if(Good(raw,f)) return raw; var zip=raw+".gz";
      Retry(delegate{ try{ Download(S(Trust,"baseUrl")+"/files/"+S(f,"downloadSha256"),zip,Convert.ToInt64(f["downloadSize"]));
        if(new FileInfo(zip).Length!=Convert.ToInt64(f["downloadSize"])||Hash(zip)!=S(f,"downloadSha256")) throw new Exception("Tệp tải chưa nguyên vẹn.");
        // Decompression stops with an error as soon as output exceeds the declared size, before
        // the final hash check.
        using(var i=File.OpenRead(zip)) using(var g=new GZipStream(i,CompressionMode.Decompress)) using(var o=File.Create(raw)){ var b=new byte[128*1024]; long total=0; int n; while((n=g.Read(b,0,b.Length))>0){ total+=n; if(total>Convert.ToInt64(f["size"])) throw new Exception("Tệp giải nén không hợp lệ."); o.Write(b,0,n);} }
        if(!Good(raw,f)) throw new Exception("Tệp giải nén chưa nguyên vẹn."); }
      finally{ if(File.Exists(zip)) File.Delete(zip); } });
      return raw;
    }
    /// <summary>
    /// Throws when any process with that name runs from inside Root. Access-denied errors also
    /// fail, since the location then cannot be checked.
    /// </summary>
    static void NoRunning(){
      foreach(var p in Process.GetProcessesByName("TelriTor Test Launcher")) using(p) {
        try{ if(p.MainModule.FileName.StartsWith(Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Hãy đóng launcher của bộ game này rồi bấm sửa lại."); }
        catch(Win32Exception){ throw new Exception("Không kiểm tra được launcher đang chạy. Hãy đóng launcher rồi thử lại."); }
      }
    }
    static void Run(string selected,bool start){
      var chosen=Path.GetFullPath(selected).TrimEnd(Path.DirectorySeparatorChar);
      // The chosen folder is used if it is itself named Launcher; otherwise its Launcher subfolder
      // is used.
      Root=Path.GetFileName(chosen).Equals("Launcher",StringComparison.OrdinalIgnoreCase)?chosen:Path.Combine(chosen,"Launcher");
      if(!Directory.Exists(Root)||Root.IndexOf("DaldeZa",StringComparison.OrdinalIgnoreCase)>=0) throw new Exception("Hãy chọn đúng thư mục game TellaRo có thư mục Launcher bên trong.");
      // The cache folder path goes through Target before creation, so a planted junction or
      // escaping path stops the run.
      Target(Root,".launcher-repair"); Cache=Path.Combine(Root,".launcher-repair"); Directory.CreateDirectory(Cache);
      NoRunning();
      // FileShare.None makes a second concurrent run fail to open the lock; it is held until this
      // block ends.
      using(var repairLock=new FileStream(Target(Cache,"repair.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)){
        var manifestPath=Target(Cache,"latest.json"); Say("Đang kiểm tra bản launcher trên máy chủ…");
        Retry(delegate{Download(S(Trust,"baseUrl")+"/latest.json",manifestPath,400000);});
        var manifest=Manifest(File.ReadAllText(manifestPath,Encoding.UTF8)); var files=((object[])manifest["files"]).Select(Obj).ToArray();
        var broken=new List<Dictionary<string,object>>();
        // Manifests below 1.4.64 are refused.
        var manifestVersion=new Version(S(manifest,"version")); if(manifestVersion<new Version(1,4,64)) throw new Exception("Bản máy chủ cũ hơn bản khôi phục tối thiểu.");
        var oldPath=Target(Root,"TelriTor Test Launcher.exe");
        // The installed executable's version is compared on major.minor.build, with a missing
        // build treated as 0. Installed 1.5.0 against manifest 1.4.70 throws; an unparseable
        // version skips the check.
        if(File.Exists(oldPath)){Version cur; if(Version.TryParse(FileVersionInfo.GetVersionInfo(oldPath).ProductVersion,out cur)&&new Version(cur.Major,cur.Minor,Math.Max(0,cur.Build))>manifestVersion) throw new Exception("Máy chủ trả bản cũ hơn launcher hiện có. Không hạ phiên bản.");}
        foreach(var d in files){ if(!Good(Target(Root,S(d,"path")),d)) broken.Add(d); }
        // All downloads finish before any installed file is touched, so a network failure leaves
        // the install unchanged.
        int n=0; foreach(var d in broken){ Say("Tải tệp "+(++n)+"/"+broken.Count+": "+S(d,"path")+" — bản "+S(manifest,"version")); Fetch(d); }
        // Checked again because downloads can take long enough for the launcher to be reopened.
        NoRunning();
        Say("Đã tải đủ, đang đồng bộ launcher…");
        foreach(var d in broken){ var target=Target(Root,S(d,"path")); Directory.CreateDirectory(Path.GetDirectoryName(target));
          // Fetch returns the cached copy when it is still valid; the .repair-part name is checked
          // separately through Target.
          var temp=target+".repair-part"; Target(Root,S(d,"path")+".repair-part"); File.Copy(Fetch(d),temp,true);
          if(!Good(temp,d)) throw new Exception("Không kiểm tra được tệp đã ghi.");
          // Replace is used for existing files and Move for new ones; retried because the target
          // can be briefly locked.
          Retry(delegate{ if(File.Exists(target)) File.Replace(temp,target,null); else File.Move(temp,target); }); }
        foreach(var d in files){ if(!Good(Target(Root,S(d,"path")),d)) throw new Exception("Bộ launcher còn thiếu tệp. Hãy bấm sửa lại."); }
        var updateDir=Target(Root,".launcher-update"); Directory.CreateDirectory(updateDir);
        // Cache entries are removed only after every file checks out; an earlier failure leaves
        // them for the next run to reuse.
        foreach(var d in files){ var raw=Target(Cache,S(d,"sha256")); if(File.Exists(raw)) File.Delete(raw); }
        File.Delete(manifestPath);
        Say("Đã đồng bộ đầy đủ launcher "+S(manifest,"version")+". Không thay đổi dữ liệu game hoặc tài khoản đã lưu.");
        if(start){
          // The launcher gets a fresh token and must write ready-<token>.json carrying the same
          // token and the manifest version.
          string token=Guid.NewGuid().ToString("N"), readyPath=Target(updateDir,"ready-"+token+".json");
          using(var launcher=Process.Start(new ProcessStartInfo{FileName=Target(Root,"TelriTor Test Launcher.exe"),Arguments="--launcher-update-token="+token,WorkingDirectory=Root,UseShellExecute=false})){
            bool ready=false;
            // Polls 240 times at 250 ms, about 60 seconds, and stops early if the process exits.
            // Parse errors are ignored because the marker may be half-written.
            for(int i=0;i<240;i++){
              if(File.Exists(readyPath)){
                try{ var marker=Obj(J.DeserializeObject(File.ReadAllText(readyPath))); if(S(marker,"token")==token&&S(marker,"version")==S(manifest,"version")){ready=true;break;} }catch{}
              }
              if(launcher.HasExited){ break; }
              Thread.Sleep(250);
            }
            if(!ready) throw new Exception("Đã sửa đủ file nhưng Windows chưa mở được giao diện launcher. Gửi nhật ký sửa lỗi để kiểm tra tiếp.");
          }
          File.Delete(readyPath);
        }
        // Written only when the run reaches the end, after any launch handshake succeeded.
        File.WriteAllText(Target(updateDir,"result.json"),J.Serialize(new{ok=true,version=S(manifest,"version"),repaired=true,launched=start}),new UTF8Encoding(false));
      }
    }
    /// <summary>
    /// Trust is loaded before either mode. The self-test returns 0 on pass and 1 on any failure.
    /// With a manifest file argument it also flips one bit of the payload and expects Manifest to
    /// reject the copy.
    /// </summary>
    [STAThread] static int Main(string[] args){
      using(var trust=Assembly.GetExecutingAssembly().GetManifestResourceStream("trust.json"))using(var trustReader=new StreamReader(trust))Trust=Obj(J.DeserializeObject(trustReader.ReadToEnd()));
      if(args.Length>0&&args[0]=="--self-test"){
        // Behavior-focused build guards: protected roots must be rejected and only official launcher roots accepted.
        try {
          if(Allowed("../x")||Allowed("Profile/login.enc")||Allowed("Media.pk2")||Allowed("resources/../x")||Allowed("resources/CON")||!Allowed("resources/app.asar")) throw new Exception("path guard");
          if(args.Length>1){ var raw=File.ReadAllText(args[1]); Manifest(raw); var root=Obj(J.DeserializeObject(raw)); var payload=Convert.FromBase64String(S(root,"payload")); payload[0]^=1; root["payload"]=Convert.ToBase64String(payload); bool forged=false; try{Manifest(J.Serialize(root));}catch{forged=true;} if(!forged) throw new Exception("signature guard"); }
          return 0;
        } catch { return 1; }
      }
      Application.EnableVisualStyles(); var form=new Form{Text="Sửa lỗi laucher",Width=650,Height=380,StartPosition=FormStartPosition.CenterScreen};
      var folder=new TextBox{Left=20,Top=25,Width=480,Text=AppDomain.CurrentDomain.BaseDirectory}; var browse=new Button{Text="Chọn thư mục game",Left=505,Top=23,Width=115}; var run=new Button{Text="Sửa và cập nhật",Left=20,Top=65,Width=160,Height=35}; var log=new TextBox{Left=20,Top=115,Width=600,Height=205,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Text="Chọn thư mục game cần sửa. Công cụ tải launcher từ máy chủ, không tải lại game."};
      form.Controls.AddRange(new Control[]{folder,browse,run,log}); browse.Click+=delegate{using(var d=new FolderBrowserDialog{Description="Chọn thư mục game TellaRo",SelectedPath=folder.Text}) if(d.ShowDialog()==DialogResult.OK) folder.Text=d.SelectedPath;};
      // Say now marshals messages to the UI thread; messages sent before the window handle exists
      // are dropped.
      var w=new BackgroundWorker(); Say=delegate(string s){ if(form.IsHandleCreated) form.BeginInvoke((Action)delegate{log.AppendText(Environment.NewLine+s);}); };
      w.DoWork+=delegate(object sender,DoWorkEventArgs e){ Run((string)e.Argument,true); };
      // Re-enables the controls and reports the outcome. It writes repair-result.json to the cache
      // when Run got far enough to set Cache, ignoring errors from that write.
      w.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs e){ run.Enabled=browse.Enabled=folder.Enabled=true; if(e.Error!=null){ log.AppendText(Environment.NewLine+"Chưa sửa xong: "+e.Error.Message+Environment.NewLine+"Có thể bấm sửa lại; không cần tải lại game."); MessageBox.Show(form,e.Error.Message,"Sửa lỗi laucher"); } else MessageBox.Show(form,"Đã sửa xong và launcher đã mở giao diện.","Sửa lỗi laucher"); try{ if(Cache!=null) File.WriteAllText(Target(Cache,"repair-result.json"),J.Serialize(new{ok=e.Error==null,message=e.Error==null?null:e.Error.Message,at=DateTime.UtcNow.ToString("o")}),new UTF8Encoding(false)); }catch{} };
      run.Click+=delegate{ run.Enabled=browse.Enabled=folder.Enabled=false; w.RunWorkerAsync(folder.Text); };
      // Closing is refused while the worker runs, so a repair is not cut off mid-swap.
      form.FormClosing+=delegate(object sender,FormClosingEventArgs e){ if(w.IsBusy){ e.Cancel=true; MessageBox.Show("Đang sửa launcher, vui lòng đợi hoàn tất."); } };
      Application.Run(form); return 0;
    }
}
