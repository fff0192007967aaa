using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// One dropdown entry. Shows its <see cref="Label"/>; carries the raw
/// <see cref="Value"/> sent to Python plus extra fields in <see cref="Data"/>.
/// </summary>
public class Choice
{
    /// <summary>Extra fields of the entry.</summary>
    public Dictionary<string, object> Data;
    /// <summary>Text shown in the dropdown.</summary>
    public string Label;
    /// <summary>Raw value sent to Python.</summary>
    public object Value;
    /// <param name="value">Raw value sent to Python.</param>
    /// <param name="label">Text shown in the dropdown.</param>
    /// <param name="data">Extra fields (defaults to empty).</param>
    public Choice(object value, string label, Dictionary<string, object> data = null)
    {
        Value = value;
        Label = label;
        // Data is never null, so callers can read it without checking.
        Data = data ?? new Dictionary<string, object>();
    }
    /// <returns>The label — so a plain displayed item matches what's shown.</returns>
    public override string ToString() { return Label; }
}

/// <summary>
/// Link to the Python backend: spawns GarageBackend.exe and exchanges
/// one JSON line per request over stdin/stdout.
/// Calls are serialised, and every request/reply pair carries an increasing
/// id so a reply that does not belong to the request is detected.
/// </summary>
public sealed class Bridge : IDisposable
{
    private readonly Process child;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer
    { MaxJsonLength = 40 * 1024 * 1024, RecursionLimit = 120 };
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    private int id;
    private bool disposed;
    public Bridge()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        var psi = new ProcessStartInfo(Path.Combine(dir, "backend",
            "GarageBackend.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = dir,
        };
        // Forces the helper's streams to UTF-8 to match the encodings set on the redirected
        // streams above.
        psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        child = Process.Start(psi);
        string log = Path.Combine(DataFolder(), "native-backend.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        // The log is emptied once it passes about 2 MB at startup, so it grows by at most one
        // session's stderr beyond that.
        if (File.Exists(log) && new FileInfo(log).Length > 2000000L)
            File.WriteAllText(log, "");
        // stderr must be drained continuously, or a full pipe buffer would block the helper; a
        // locked log file just drops that line.
        child.ErrorDataReceived += (s, e) => { if (e.Data != null) try { File.AppendAllText(log, e.Data + Environment.NewLine); } catch (IOException) { } };
        child.BeginErrorReadLine();
    }
    /// <summary>The Garage data folder: EVOGARAGE_DATA, else %LOCALAPPDATA%\EVOGarage-ACECM.</summary>
    public static string DataFolder()
    {
        return Environment.GetEnvironmentVariable("EVOGARAGE_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EVOGarage-ACECM");
    }
    /// <summary>
    /// Send one request and await its reply.
    /// </summary>
    /// <param name="method">Dispatch table entry in the backend.</param>
    /// <param name="args">Method arguments.</param>
    /// <returns>
    /// Result object — always a dictionary; any other result is wrapped as
    /// {"items": …} so member lookup works on every shape.
    /// </returns>
    /// <exception cref="IOException">Garage is busy, or the backend stopped or let the request time out.</exception>
    public Task<Dictionary<string, object>> Call(string method, Dictionary<string, object> args = null)
    { return Task.Run(async () =>
    {
        // Only one request may be on the pipe at a time; waiting more than 30 seconds for the
        // previous one reports busy instead of queueing indefinitely.
        if (!await gate.WaitAsync(TimeSpan.FromSeconds(30)))
            throw new IOException("Garage is busy with an earlier request. Try again shortly.");
        try
        {
            if (disposed || child.HasExited) throw new IOException("Garage backend is closed. Restart Garage.");
            var id = ++this.id;
            child.StandardInput.WriteLine(json.Serialize(new { id = id, method = method, args = args ?? new Dictionary<string, object>() }));
            child.StandardInput.Flush();
            var reply = child.StandardOutput.ReadLineAsync();
            // The 60-second wait limits only this read; the read itself is not cancelled, so a
            // late line could stay buffered, which is why the link is shut down below instead of
            // reused.
            var first = await Task.WhenAny(reply, Task.Delay(60000));
            if (first != reply) { Dispose(); throw new IOException("Garage's backend did not reply. Reopen Garage to reconnect."); }
            string line = await reply;
            if (line == null) throw new IOException("Garage backend stopped. See Diagnostics log.");
            var message = json.Deserialize<Dictionary<string, object>>(line);
            // Ids rise by one per call under the gate, so a stale or out-of-order line shows up
            // here as a mismatch rather than as the wrong result.
            if (Convert.ToInt32(message["id"]) != id)
                throw new IOException("Backend reply did not match the request.");
            var result = message["result"];
            var dict = result as Dictionary<string, object>;
            // A list or scalar result becomes {"items": result}, so callers can always look up
            // members by name.
            if (dict == null) { dict = new Dictionary<string, object>(); dict.Add("items", result); }
            return dict;
        }
        finally { gate.Release(); }
    }); }
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try
        {
            // Closing stdin gives the helper end-of-input to exit by itself; it is killed only if
            // it takes more than three seconds.
            child.StandardInput.Close();
            if (!child.WaitForExit(3000)) child.Kill();
        }
        catch (InvalidOperationException) { }
        child.Dispose();
    }
}
