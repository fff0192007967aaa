/*
 * Runs a backend executable as a child process and trades one-line JSON requests and replies with
 * it over standard input and output, appending its standard error to a log in the data folder. A
 * single-slot semaphore serializes calls, so each request line is matched by id to the next reply
 * line. After Dispose stops the process, calls fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Windows.Media.Effects;
using System.Collections.Generic;
internal static class AppData {
 /// <summary>
 /// The RENRATOR_DATA variable overrides the default; an unset or empty value falls back to
 /// RenraTor under local application data.
 /// </summary>
 public static string Dir() {
  string x = Environment.GetEnvironmentVariable("RENRATOR_DATA");
  return string.IsNullOrEmpty(x) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraTor") : x;
 }
}
public sealed class Bridge : IDisposable {
 readonly Process child; readonly SemaphoreSlim gate=new SemaphoreSlim(1,1); int id; bool disposed;
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=41943040,RecursionLimit=120};
 /// <summary>
 /// The child gets the same data folder through RENRATOR_DATA. The log is emptied at start once it
 /// exceeds 2,000,000 bytes, and failed appends of stderr lines are ignored.
 /// </summary>
 public Bridge(){string root=AppDomain.CurrentDomain.BaseDirectory;var start=new ProcessStartInfo(Path.Combine(root,"backend","GarageBackend.exe")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8,WorkingDirectory=root};start.EnvironmentVariables["PYTHONIOENCODING"]="utf-8";start.EnvironmentVariables["RENRATOR_DATA"]=AppData.Dir();child=Process.Start(start);string log = Path.Combine(AppData.Dir(), "native-backend.log"); Directory.CreateDirectory(Path.GetDirectoryName(log)); if(File.Exists(log)&&new FileInfo(log).Length>2000000)File.WriteAllText(log,""); child.ErrorDataReceived+=(s,e)=>{if(e.Data!=null)try{File.AppendAllText(log,e.Data+Environment.NewLine);}catch(IOException){}}; child.BeginErrorReadLine();}
 public Task<Dictionary<string,object>> Call(string method,Dictionary<string,object> args=null){return Task.Run(async()=>{
  // Only one request is in flight at a time; a caller that waits more than 30 seconds for the slot
  // gets an IOException.
  if(!await gate.WaitAsync(TimeSpan.FromSeconds(30))) throw new IOException("Garage is busy with an earlier request. Try again shortly.");
  try{
   if(disposed||child.HasExited)throw new IOException("Garage backend is closed. Restart Garage.");
   int requestId=++id;
   child.StandardInput.WriteLine(json.Serialize(new{id=requestId,method=method,args=args??new Dictionary<string,object>()}));
   child.StandardInput.Flush();
   var readTask=child.StandardOutput.ReadLineAsync();
   var completed=await Task.WhenAny(readTask,Task.Delay(60000));
   // A reply later than 60 seconds shuts the backend down, so later calls fail as closed.
   if(completed!=readTask){Dispose();throw new IOException("Garage's backend did not reply. Reopen Garage to reconnect.");}
   string line=await readTask;
   if(line==null)throw new IOException("Garage backend stopped. See Diagnostics log.");
   var r=json.Deserialize<Dictionary<string,object>>(line);
   if(Convert.ToInt32(r["id"])!=requestId)throw new IOException("Backend reply did not match the request.");
   // A result that is not a JSON object, such as an array, is returned wrapped as {"items":
   // result}.
   return (r["result"] as Dictionary<string,object>)??new Dictionary<string,object>{{"items",r["result"]}};
  }finally{gate.Release();}
 });}
 /// <summary>
 /// Closing stdin lets the backend exit on its own; if it is still running after 3 seconds, it is
 /// killed.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;try{child.StandardInput.Close();if(!child.WaitForExit(3000))child.Kill();}catch(InvalidOperationException){}child.Dispose();}
}
public class Choice{public object Value;public string Label;public Dictionary<string,object>Data;public Choice(object value,string label,Dictionary<string,object>data=null){Value=value;Label=label;Data=data??new Dictionary<string,object>();}public override string ToString(){return Label;}}
