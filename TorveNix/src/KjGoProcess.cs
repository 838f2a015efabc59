using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace TorveNix
{
  /// <summary>
  /// Starts programs and documents through System.Diagnostics.Process. On Mono, whose shell start
  /// opens no document or URL, these go to the desktop's default application (xdg-open).
  /// </summary>
public class KjGoProcess{
  public DbgLog Log;
  private void log(string str){
    if(Log!=null){ Log.wLog("[KjGoProcess]"+str); }
  }
  /// <summary>
  /// Opens the file or URL with the shell; verb null means "open".
  /// </summary>
  public bool goWithVerb(string target, string verb){
    try{
      ProcessStartInfo psi=new ProcessStartInfo(target);
      psi.UseShellExecute=true;
      if(! KjString.isNOZLS(verb)){ psi.Verb=verb; }
      try{ Process.Start(psi); }
      catch(System.ComponentModel.Win32Exception) when(Environment.OSVersion.Platform==PlatformID.Unix){
        if(System.IO.File.Exists(target) || System.IO.Directory.Exists(target)){ target=target.Replace('\\','/'); }
        Process.Start(new ProcessStartInfo("xdg-open", "\""+target.Replace("\\","\\\\").Replace("\"","\\\"")+"\""){ UseShellExecute=false });
      }
      log("[goWithVerb] "+target+" verb="+verb);
      return true;
    }catch(Exception ex){
      log("[goWithVerb] NG "+target+" "+ex.Message);
    }
    return false;
  }
  /// <summary>
  /// Starts exe with args and gives it up to waitMsec to start up (less if it ends first).
  /// </summary>
  public bool goWithParams(string exe, int waitMsec, string args){
    try{
      ProcessStartInfo psi=new ProcessStartInfo(exe, args==null ? "" : args);
      psi.UseShellExecute=false;
      Process p=Process.Start(psi);
      if(p==null){ return false; }
      if(waitMsec>0){ p.WaitForExit(waitMsec); }
      log("[goWithParams] "+exe+" "+args);
      return true;
    }catch(Exception ex){
      log("[goWithParams] NG "+exe+" "+ex.Message);
    }
    return false;
  }
  /// <summary>
  /// Runs exe with args in workDir (null: the current one), without a window when hide.
  /// timeoutMsec -999 starts it and returns "OK:" at once. Otherwise it waits up to timeoutMsec
  /// and returns what the program wrote (standard output, then standard error); "NG:..." when it
  /// could not start or did not end in time (it is then killed). An exe path written with '\' (as
  /// KjLog.convert_Keywords writes a configured one) is started on Linux with '/', which
  /// MONO_IOMAP does not map for Process.Start.
  /// </summary>
  public static string Run2(string exe, string args, bool hide, string workDir, int timeoutMsec){
    Process p=null;
    try{
      if(System.IO.Path.DirectorySeparatorChar=='/'){ exe=exe.Replace('\\', '/'); }
      ProcessStartInfo psi=new ProcessStartInfo(exe, args==null ? "" : args);
      psi.UseShellExecute=false;
      psi.CreateNoWindow=hide;
      if(! KjString.isNOZLS(workDir)){ psi.WorkingDirectory=workDir; }
      bool wait=(timeoutMsec!=-999);
      if(wait){
	psi.RedirectStandardOutput=true;
	psi.RedirectStandardError=true;
      }
      p=Process.Start(psi);
      if(p==null){ return KjString.NG_PREFIX+" not started: "+exe; }
      if(! wait){ return "OK:"; }
      StringBuilder err=new StringBuilder();
      p.ErrorDataReceived+=delegate(object s, DataReceivedEventArgs e){
	if(e.Data!=null){ lock(err){ err.Append(e.Data).Append("\r\n"); } }
      };
      p.BeginErrorReadLine();
      System.Threading.Tasks.Task<string> outTask=p.StandardOutput.ReadToEndAsync();
      if(! p.WaitForExit(timeoutMsec<0 ? int.MaxValue : timeoutMsec)){
	try{ p.Kill(); }catch{}
	return KjString.NG_PREFIX+" timeout: "+exe;
      }
      p.WaitForExit();
      string o=outTask.Result;
      lock(err){ return o+err.ToString(); }
    }catch(Exception ex){
      return KjString.NG_PREFIX+" "+ex.Message;
    }
  }
}//end of class
}//end of namespace
