using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

// The tests share the stand-in server's one port and Repair's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RepairTests : IDisposable {
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    static readonly Type Repair = Assembly.LoadFrom(Path.Combine(Bin,"Repair.exe")).GetType("Repair");
    readonly string Dir = Path.Combine(Path.GetTempPath(),"repair-tests-"+Guid.NewGuid().ToString("N"));

    public RepairTests(){ Directory.CreateDirectory(Dir); }
    public void Dispose(){ Directory.Delete(Dir,true); }

    static object Call(string name,params object[] args){
      try{ return Repair.GetMethod(name,BindingFlags.Static|BindingFlags.NonPublic).Invoke(null,args); }
      catch(TargetInvocationException e){ throw e.InnerException; }
    }
    /// <summary>A launcher folder as the server publishes it: the launcher exe and resources/app.asar.</summary>
    string Published(){
      var folder=Path.Combine(Dir,"published"); Directory.CreateDirectory(Path.Combine(folder,"resources"));
      File.WriteAllText(Path.Combine(folder,"TelriTor Test Launcher.exe"),"launcher");
      File.WriteAllText(Path.Combine(folder,"resources","app.asar"),"app");
      return folder;
    }
    int SelfTest(string manifest){
      using(var p=Process.Start(new ProcessStartInfo(Path.Combine(Bin,"Repair.exe"),"--self-test \""+manifest+"\""){UseShellExecute=false})){ p.WaitForExit(); return p.ExitCode; }
    }

    [Fact]
    public void SelfTestAcceptsTheServedManifestAndRefusesAnAlteredOne(){
      var latest=Server.Latest(Server.Manifest(Published(),"1.4.64")); var path=Path.Combine(Dir,"latest.json");
      File.WriteAllText(path,latest); Assert.Equal(0,SelfTest(path));
      var j=new JavaScriptSerializer(); var root=(Dictionary<string,object>)j.DeserializeObject(latest);
      foreach(var field in new[]{"payload","signature"}){
        var bytes=Convert.FromBase64String((string)root[field]); bytes[bytes.Length/2]^=0x20;
        var altered=new Dictionary<string,object>(root); altered[field]=Convert.ToBase64String(bytes);
        File.WriteAllText(path,j.Serialize(altered)); Assert.Equal(1,SelfTest(path));
      }
    }

    [Fact]
    public void ManifestRefusesSignedManifestsThatBreakItsRules(){
      Assert.Equal(0,Call("Main",(object)new[]{"--self-test"}));
      var folder=Published(); Call("Manifest",Server.Latest(Server.Manifest(folder,"1.4.64")));
      Func<Action<Dictionary<string,object>,List<object>>,string> refused=change=>{
        var m=Server.Manifest(folder,"1.4.64"); change(m,(List<object>)m["files"]);
        return Assert.ThrowsAny<Exception>(()=>Call("Manifest",Server.Latest(m))).Message; };
      Func<object,string,Dictionary<string,object>> renamed=(f,path)=>new Dictionary<string,object>((Dictionary<string,object>)f){["path"]=path};
      Assert.Equal("Sai bộ launcher.",refused((m,files)=>m["channel"]="beta"));
      Assert.Equal("Tệp cập nhật không hợp lệ.",refused((m,files)=>files.Add(renamed(files[0],"resources/../x"))));
      Assert.Equal("Tệp cập nhật không hợp lệ.",refused((m,files)=>files.AddRange(new[]{renamed(files[0],"assets/x.png"),renamed(files[0],"assets/X.png")})));
      Assert.Equal("Danh sách cập nhật không hợp lệ.",refused((m,files)=>files.RemoveAt(1)));
      Assert.Equal("Bộ launcher không đầy đủ.",refused((m,files)=>files[1]=renamed(files[1],"resources/default_app.asar")));
    }
}
