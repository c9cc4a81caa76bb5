// Stand-in for the game's launcher, which the repair tool starts once the files are in place.
// Given --launcher-update-token=T it writes .launcher-update/ready-T.json in its working directory,
// holding T and its own version, and exits.
using System;
using System.IO;
using System.Reflection;

class Launcher {
    static void Main(string[] args){
      foreach(var a in args) if(a.StartsWith("--launcher-update-token=")){ var token=a.Substring(24);
        File.WriteAllText(Path.Combine(".launcher-update","ready-"+token+".json"),"{\"token\":\""+token+"\",\"version\":\""+Assembly.GetExecutingAssembly().GetName().Version.ToString(3)+"\"}"); }
    }
}
