/*
 * Tracks whether one product process has finished starting up, using the status JSON files it
 * writes and its line-delimited trace log. The constructor reads the handoff dictionary and opens
 * the process by pid, leaving it null if the process is gone or cannot be opened. It also records
 * the trace offset where reading starts. Each Observe call checks, in order, the .complete status
 * file, process exit, a first-paint record appended since the last call, and a two-minute grace
 * period after paint. Status files count only when schema, pid, release id and nonce all match.
 * RestorePaint carries a paint instant over from an earlier instance, and Dispose releases the
 * process.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Reads the handoff facts of one started product process: its status files
/// and the first-paint record in its trace file.
/// </summary>
sealed class InstallerStartupHandoff : IDisposable
{
    /// <summary>
    /// After first paint, Observe accepts the plain ready file only once this long has passed.
    /// </summary>
    internal static readonly TimeSpan ReadyGrace = TimeSpan.FromMinutes(2);

    readonly string _readyFile;
    readonly string _releaseId;
    readonly string _nonce;
    readonly string _tracePath;
    readonly string _runId;
    readonly int _pid;
    readonly DateTime _paintDeadline;
    Process _product;
    /// <summary>
    /// Byte position in the trace file already consumed; ReadPaint moves it forward on every
    /// successful read.
    /// </summary>
    long _offset;
    bool _painted;
    DateTime _paintedAt;
    readonly JavaScriptSerializer _json = new JavaScriptSerializer();
    /// <summary>
    /// Holds the unfinished last line of the previous trace read, which is prepended to the next
    /// read.
    /// </summary>
    string _carry = string.Empty;

    public InstallerStartupHandoff(Dictionary<string, object> value)
    {
        _pid = Convert.ToInt32(value["pid"]);
        _readyFile = Convert.ToString(value["readyFile"]);
        _releaseId = Convert.ToString(value["releaseId"]);
        _nonce = Convert.ToString(value["nonce"]);
        _tracePath = Convert.ToString(value["tracePath"]);
        _runId = Convert.ToString(value["runId"]);
        // Starting at traceOffset skips trace records written before this handoff.
        _offset = Convert.ToInt64(value["traceOffset"]);
        if (value.TryGetValue("recovery", out object recovery)) Recovery = (Dictionary<string, object>)recovery;
        // paintDeadlineMs counts milliseconds since the Unix epoch in UTC.
        _paintDeadline = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            .AddMilliseconds(Convert.ToDouble(value["paintDeadlineMs"]));
        try
        {
            // GetProcessById throws ArgumentException when no process has this pid; _product then
            // stays null and Observe treats the process as exited.
            _product = Process.GetProcessById(_pid);
            // Reading Handle opens the process now; a denied open lands in the Win32Exception
            // branch and leaves _product null.
            _ = _product.Handle;
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
            if (_product != null) _product.Dispose();
            _product = null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            if (_product != null) _product.Dispose();
            _product = null;
        }
    }

    public Dictionary<string, object> Recovery { get; private set; }

    /// <summary>
    /// Returns the startup state of this one process: "ready", "failed",
    /// "painted" or "pending".
    /// </summary>
    public string Observe()
    {
        // A .complete file saying ready or failed is final and takes priority over every other
        // check.
        string complete = ReadStatus(_readyFile + ".complete");
        if (complete == "ready" || complete == "failed") return complete;
        if (_product == null || _product.HasExited)
        {
            // Once the process is gone, it is ready only if the plain ready file says ready and
            // the .exit file does not say failed; a missing .exit file reads as null and does not
            // block.
            return ReadStatus(_readyFile + ".exit") != "failed" && ReadStatus(_readyFile) == "ready"
                ? "ready"
                : "failed";
        }
        // The paint time is taken as the moment the record is first found. A paint seen after the
        // deadline is still recorded, but that call falls through to the grace check and returns
        // pending.
        if (!_painted && ReadPaint())
        {
            _painted = true;
            _paintedAt = DateTime.UtcNow;
            if (DateTime.UtcNow < _paintDeadline) return "painted";
        }
        // Example: a paint seen at 10:00:00 lets a ready status file yield "ready" from 10:02:00
        // on.
        if (_painted && DateTime.UtcNow - _paintedAt >= ReadyGrace && ReadStatus(_readyFile) == "ready")
            return "ready";
        return "pending";
    }

    string ReadStatus(string path)
    {
        try
        {
            // Unreadable, malformed or mismatched files all return null, exactly like a missing
            // file.
            var value = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            if (value != null
                && Convert.ToInt32(value["schemaVersion"]) == 1
                && Convert.ToInt32(value["pid"]) == _pid
                && Convert.ToString(value["releaseId"]) == _releaseId
                && Convert.ToString(value["nonce"]) == _nonce)
                return Convert.ToString(value["status"]);
        }
        catch (IOException) { }
        catch (ArgumentException) { }
        catch (KeyNotFoundException) { }
        catch (FormatException) { }
        catch (InvalidCastException) { }
        catch (OverflowException) { }
        return null;
    }

    bool ReadPaint()
    {
        try
        {
            // ReadWrite and Delete sharing let the product keep appending to the trace, or remove
            // it, while it is being read.
            using (var stream = new FileStream(_tracePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length <= _offset) return false;
                stream.Position = _offset;
                string chunk;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    chunk = _carry + reader.ReadToEnd();
                    // ReadToEnd leaves the stream at its end, so the next call starts after
                    // everything read now.
                    _offset = stream.Position;
                }
                // Only newline-terminated lines are parsed; the last piece waits in _carry and is
                // empty when the chunk ends in a newline. Example: "a\nb" parses "a" and keeps
                // "b".
                var parts = chunk.Split('\n');
                _carry = parts[parts.Length - 1];
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    try
                    {
                        // A malformed line throws ArgumentException and is skipped. A match
                        // returns at once, and the lines after it are not revisited because the
                        // offset has already moved past them.
                        var record = _json.Deserialize<Dictionary<string, object>>(parts[i]);
                        if (record.ContainsKey("event") && record.ContainsKey("runId")
                            && Convert.ToString(record["event"]) == "browser.first_paint"
                            && Convert.ToString(record["runId"]) == _runId) return true;
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        return false;
    }

    /// <summary>
    /// The instant the first paint was seen.
    /// </summary>
    internal DateTime PaintedAt { get { return _paintedAt; } }

    /// <summary>
    /// Restores a first paint remembered from earlier so the timer keeps its origin.
    /// </summary>
    internal void RestorePaint(DateTime paintedAt)
    {
        // No deadline check happens here, so Observe will never return "painted" for a restored
        // paint; it goes straight to the grace check.
        _painted = true;
        _paintedAt = paintedAt;
    }

    public void Dispose()
    {
        if (_product != null) { _product.Dispose(); _product = null; }
    }
}
