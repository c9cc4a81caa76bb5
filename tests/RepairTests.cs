using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the stand-in server's one port and Repair's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RepairTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// This type is loaded once from Repair.exe in the test output folder, and every reflective
    /// Call goes to it.
    /// </summary>
    static readonly Type Repair = Assembly.LoadFrom(Path.Combine(Bin,"Repair.exe")).GetType("Repair");
    readonly string Dir = Path.Combine(Path.GetTempPath(),"repair-tests-"+Guid.NewGuid().ToString("N"));

    public RepairTests(){ Directory.CreateDirectory(Dir); }
    public void Dispose(){ Directory.Delete(Dir,true); }

    static object Call(string name,params object[] args){
      // Invoke wraps any thrown exception in a TargetInvocationException, so this rethrows the
      // inner one. The tests can then check Repair's own message and type, such as the
      // WebException below.
      try{ return Repair.GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic).Invoke(null,args); }
      catch(TargetInvocationException e){ throw e.InnerException; }
    }
    /// <summary>The stand-in launcher's folder, as the stand-in server publishes it.</summary>
    static readonly string Published = Path.GetFullPath(Path.Combine(Bin,"../../../../stubs/Launcher/published"));
    static readonly string LauncherVersion = AssemblyName.GetAssemblyName(Path.Combine(Published,"TelriTor Test Launcher.exe")).Version.ToString(3);
    int SelfTest(string manifest){
      // This waits without a timeout and returns only the process exit code.
      using(var p=Process.Start(new ProcessStartInfo(Path.Combine(Bin,"Repair.exe"),"--self-test \""+manifest+"\""){UseShellExecute=false})){ p.WaitForExit(); return p.ExitCode; }
    }

    [Fact]
    public void SelfTestAcceptsTheServedManifestAndRefusesAnAlteredOne(){
      // The manifest is built and signed in-process with the same private key that Server.exe
      // uses.
      var latest=Server.Latest(Server.Manifest(Published,LauncherVersion)); var path=Path.Combine(Dir,"latest.json");
      File.WriteAllText(path,latest); Assert.Equal(0,SelfTest(path));
      var j=new JavaScriptSerializer(); var root=(Dictionary<string,object>)j.DeserializeObject(latest);
      foreach(var field in new[]{"payload","signature"}){
        // This flips bit 0x20 of the middle byte. For the payload that changes the signed bytes,
        // and for the signature it breaks the signature. Either change must make the process exit
        // with 1.
        var bytes=Convert.FromBase64String((string)root[field]); bytes[bytes.Length/2]^=0x20;
        var altered=new Dictionary<string,object>(root); altered[field]=Convert.ToBase64String(bytes);
        File.WriteAllText(path,j.Serialize(altered)); Assert.Equal(1,SelfTest(path));
      }
    }

    [Fact]
    public void ManifestRefusesSignedManifestsThatBreakItsRules(){
      // Main with only --self-test must return 0. Run's summary says this is how the trust file
      // gets loaded.
      Assert.Equal(0,Call("Main",(object)new[]{"--self-test"}));
      // The unaltered signed manifest must pass without throwing.
      Call("Manifest",Server.Latest(Server.Manifest(Published,LauncherVersion)));
      // Each case builds a fresh manifest, applies the change and then re-signs it, so any refusal
      // comes from Manifest's rules and not from the signature.
      Func<Action<Dictionary<string,object>,List<object>>,string> refused=change=>{
        var m=Server.Manifest(Published,LauncherVersion); change(m,(List<object>)m["files"]);
        return Assert.ThrowsAny<Exception>(()=>Call("Manifest",Server.Latest(m))).Message; };
      // This copies an entry with a new path but keeps its sizes and hashes.
      Func<object,string,Dictionary<string,object>> renamed=(f,path)=>new Dictionary<string,object>((Dictionary<string,object>)f){["path"]=path};
      Assert.Equal("Sai bộ launcher.",refused((m,files)=>m["channel"]="beta"));
      Assert.Equal("Tệp cập nhật không hợp lệ.",refused((m,files)=>files.Add(renamed(files[0],"resources/../x"))));
      // These two paths differ only in letter case.
      Assert.Equal("Tệp cập nhật không hợp lệ.",refused((m,files)=>files.AddRange(new[]{renamed(files[0],"assets/x.png"),renamed(files[0],"assets/X.png")})));
      Assert.Equal("Danh sách cập nhật không hợp lệ.",refused((m,files)=>files.RemoveAt(1)));
      Assert.Equal("Bộ launcher không đầy đủ.",refused((m,files)=>files[1]=renamed(files[1],"resources/default_app.asar")));
    }

    /// <summary>Starts the stand-in server on the launcher folder as the given version; disposing stops it.</summary>
    static IDisposable Serve(string version){
      // Server.exe prints its one line only after the listener has started. Reading that line
      // therefore waits until the server is accepting requests.
      var p=Process.Start(new ProcessStartInfo(Path.Combine(Bin,"Server.exe"),"\""+Published+"\" "+version){UseShellExecute=false,RedirectStandardOutput=true});
      p.StandardOutput.ReadLine(); return new Stopper(p);
    }
    /// <summary>
    /// The server loops forever, so Dispose kills it.
    /// </summary>
    class Stopper : IDisposable { readonly Process P; public Stopper(Process p){ P=p; } public void Dispose(){ P.Kill(); P.WaitForExit(); P.Dispose(); } }
    /// <summary>Loads the trust file as Main does, then runs the repair as the window's worker does.</summary>
    static void Run(string folder){ Assert.Equal(0,Call("Main",(object)new[]{"--self-test"})); Call("Run",folder,true); }

    [Fact]
    public void RunRepairsTheLauncherFolderAndStartsTheLauncher(){
      var launcher=Path.Combine(Dir,"game","Launcher"); Directory.CreateDirectory(Path.Combine(launcher,"resources"));
      File.WriteAllText(Path.Combine(launcher,"resources","app.asar"),"damaged");
      using(Serve(LauncherVersion)) Run(Path.Combine(Dir,"game"));
      foreach(var f in new[]{"TelriTor Test Launcher.exe","resources/app.asar"}) Assert.Equal(File.ReadAllBytes(Path.Combine(Published,f)),File.ReadAllBytes(Path.Combine(launcher,f)));
      var result=(Dictionary<string,object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(launcher,".launcher-update","result.json")));
      Assert.Equal(true,result["ok"]); Assert.Equal(LauncherVersion,result["version"]); Assert.Equal(true,result["launched"]);
      // After a successful run, repair.lock must be the only file left in .launcher-repair.
      Assert.Equal(new[]{"repair.lock"},Directory.GetFiles(Path.Combine(launcher,".launcher-repair")).Select(Path.GetFileName));
    }

    [Fact]
    public void RunRefusesWhatItCannotRepair(){
      // This sends Repair's progress messages into log. The assignment is never undone, so it
      // stays in Repair's static state for tests that run afterwards.
      var log=new List<string>(); Repair.GetField("Say",BindingFlags.Static|BindingFlags.NonPublic).SetValue(null,(Action<string>)log.Add);
      // Dir has no Launcher subfolder yet.
      Assert.Equal("Hãy chọn đúng thư mục game TellaRo có thư mục Launcher bên trong.",Assert.ThrowsAny<Exception>(()=>Run(Dir)).Message);
      Directory.CreateDirectory(Path.Combine(Dir,"Launcher"));
      // No server is running, so the run must end in a WebException after its retries.
      Assert.IsType<System.Net.WebException>(Assert.ThrowsAny<Exception>(()=>Run(Dir)));
      Assert.Contains("Kết nối gián đoạn, đang thử lại (3/3)…",log);
      using(Serve("1.4.63")) Assert.Equal("Bản máy chủ cũ hơn bản khôi phục tối thiểu.",Assert.ThrowsAny<Exception>(()=>Run(Dir)).Message);
      // Version 9.0.0 gets past the version check, so the run goes further; only the start of the
      // message is compared.
      using(Serve("9.0.0")) Assert.StartsWith("Đã sửa đủ file nhưng Windows chưa mở được giao diện launcher.",Assert.ThrowsAny<Exception>(()=>Run(Dir)).Message);
    }
}
