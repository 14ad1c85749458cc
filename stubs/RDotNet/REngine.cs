// Stands for R.NET's REngine (RDotNet): own replacement written from the callers in part 002
// (lordaFenR.cs: GetInstance, IsRunning, Evaluate). Instead of loading R's DLL into the process, it hands
// on to the R installed on the machine (Debian's r-base-core: $R_HOME/bin/R, or R on the PATH), started
// once as an interactive child session (R --interactive --no-save), so that R's on-screen graphics device
// opens its windows on the X display like R's own console does.
//
// Protocol with the child: R's top-level prompt is set to a marker, so every command line ends when the
// marker comes back. Evaluate writes the code to a file and sends one line that parses and evaluates it in
// the global environment (statement by statement, like R.NET: no auto-printing, the last value returned,
// errors stop the rest). Console text in between goes to the character device's WriteConsole; when R waits
// for a line of input (readline, menu ...) the device's ReadConsole gives the answer. Values stay in R
// and are read as text on demand (see SymbolicExpression).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using RDotNet.Devices;
using RDotNet.Internals;

namespace RDotNet
{
    public class REngine
    {
        private const char MarkStart = '\u0001';
        private const char MarkEnd = '\u0002';
        // R prints its prompt without control characters, so the two prompts are plain text markers.
        private const string PromptText = "<#RWZ:P#>";
        private const string ContinueText = "<#RWZ:C#>";

        private static REngine instance;
        private static readonly object instanceLock = new object();

        private readonly ICharacterDevice device;
        private Process process;
        private readonly object bufferLock = new object();
        private readonly StringBuilder buffer = new StringBuilder();
        private int openStreams = 0;
        private string tempFolder;
        private int commandNumber = 0;

        private REngine(ICharacterDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// The one R session of this process, started on the first call. dll may name the R executable
        /// to start; null means $R_HOME/bin/R, else R on the PATH. parameter is not used.
        /// </summary>
        public static REngine GetInstance(string dll, bool initialize, StartupParameter parameter, ICharacterDevice device)
        {
            lock (instanceLock)
            {
                if (instance != null && instance.IsRunning) return instance;
                REngine engine = new REngine(device ?? new ConsoleDevice());
                if (initialize) engine.Start(dll);
                instance = engine;
                return engine;
            }
        }

        /// <summary>True while the R session is alive.</summary>
        public bool IsRunning
        {
            get
            {
                try { return process != null && !process.HasExited; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Evaluates R code (several lines and statements) in the global environment and returns the value
        /// of the last statement, or null when the code holds no statement. Throws ParseException when the
        /// code is not valid R and EvaluationException when R signals an error (R's message is printed to
        /// the console first and geterrmessage() returns it).
        /// </summary>
        public SymbolicExpression Evaluate(string statement)
        {
            if (!IsRunning) throw new EvaluationException("The R session is not running.");
            string file = Path.Combine(tempFolder, "code.R");
            File.WriteAllText(file, statement ?? "", new UTF8Encoding(false));
            List<string> marks = Exchange(".rwz$eval(\"" + RString(file) + "\")", true);
            foreach (string m in marks)
            {
                if (m.StartsWith("E")) throw new ParseException(m.Substring(1));
                if (m.StartsWith("X")) throw new EvaluationException(m.Substring(1));
                if (m == "N") return null;
                if (m.StartsWith("V"))
                {
                    string[] p = m.Substring(1).Split('|');
                    return new SymbolicExpression(this, int.Parse(p[0], CultureInfo.InvariantCulture), p[1] == "1", p[2] == "1");
                }
            }
            if (!IsRunning) throw new EvaluationException("The R session has ended.");
            return null;
        }

        /// <summary>Reads a kept value as text lines: "chr" (as.character), "mat" (character matrix) or "attr" (attribute names).</summary>
        internal List<string> FetchLines(int id, string what)
        {
            if (!IsRunning) return null;
            string file = Path.Combine(tempFolder, "value.txt");
            try { File.Delete(file); } catch (Exception) { }
            List<string> marks = Exchange(".rwz$fetch(" + id.ToString(CultureInfo.InvariantCulture) + ", \"" + what + "\", \"" + RString(file) + "\")", false);
            if (!marks.Contains("OK") || !File.Exists(file)) return null;
            List<string> lines = new List<string>();
            using (StreamReader sr = new StreamReader(file, new UTF8Encoding(false)))
            {
                string line;
                while ((line = sr.ReadLine()) != null) lines.Add(Unescape(line));
            }
            return lines;
        }

        #region child process

        private void Start(string dll)
        {
            tempFolder = Path.Combine(Path.GetTempPath(), "rwz-" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(tempFolder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(tempFolder, true); } catch (Exception) { }
            };

            ProcessStartInfo psi = new ProcessStartInfo(FindR(dll), "--interactive --no-save --no-restore --quiet --no-readline");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.StandardOutputEncoding = new UTF8Encoding(false);
            psi.StandardErrorEncoding = new UTF8Encoding(false);
            string lang = Environment.GetEnvironmentVariable("LC_ALL") ?? Environment.GetEnvironmentVariable("LANG") ?? "";
            if (!lang.ToUpperInvariant().Contains("UTF-8") && !lang.ToUpperInvariant().Contains("UTF8"))
                psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            process = Process.Start(psi);

            StartReader(process.StandardOutput);
            StartReader(process.StandardError);

            string boot = Path.Combine(tempFolder, "boot.R");
            File.WriteAllText(boot, BootCode, new UTF8Encoding(false));
            // The first prompt is R's own "> "; the boot file sets the marker prompt, so the line ends with it.
            Send("source(\"" + RString(boot) + "\")");
            WaitFor(null, false);
        }

        private static string FindR(string dll)
        {
            if (!String.IsNullOrEmpty(dll) && File.Exists(dll)) return dll;
            string home = Environment.GetEnvironmentVariable("R_HOME");
            if (!String.IsNullOrEmpty(home))
            {
                string r = Path.Combine(Path.Combine(home, "bin"), "R");
                if (File.Exists(r)) return r;
            }
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dir in path.Split(Path.PathSeparator))
            {
                if (dir == "") continue;
                string r = Path.Combine(dir, "R");
                if (File.Exists(r)) return r;
            }
            return "R";
        }

        private void StartReader(StreamReader reader)
        {
            Interlocked.Increment(ref openStreams);
            Thread t = new Thread(() =>
            {
                char[] block = new char[4096];
                try
                {
                    int n;
                    while ((n = reader.Read(block, 0, block.Length)) > 0)
                    {
                        lock (bufferLock)
                        {
                            buffer.Append(block, 0, n);
                            Monitor.PulseAll(bufferLock);
                        }
                    }
                }
                catch (Exception) { }
                lock (bufferLock)
                {
                    Interlocked.Decrement(ref openStreams);
                    Monitor.PulseAll(bufferLock);
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        private void Send(string line)
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(line + "\n");
            Stream s = process.StandardInput.BaseStream;
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        private readonly object exchangeLock = new object();

        private List<string> Exchange(string line, bool deliver)
        {
            // one command at a time (callers on other threads wait for the current one)
            lock (exchangeLock)
            {
                commandNumber++;
                Send(line);
                return WaitFor(commandNumber, deliver);
            }
        }

        /// <summary>
        /// Reads the child's output up to the prompt marker. Text after the begin marker goes to the device
        /// (when deliver), markers are returned. When R is waiting for a line of input, the device's
        /// ReadConsole answers it.
        /// </summary>
        private List<string> WaitFor(int? command, bool deliver)
        {
            List<string> marks = new List<string>();
            StringBuilder carry = new StringBuilder();
            StringBuilder line = new StringBuilder();
            bool begun = false;
            DateTime lastData = DateTime.Now;
            bool asked = false;
            while (true)
            {
                string chunk = null;
                bool ended = false;
                lock (bufferLock)
                {
                    if (buffer.Length == 0 && openStreams > 0) Monitor.Wait(bufferLock, 200);
                    if (buffer.Length > 0)
                    {
                        chunk = buffer.ToString();
                        buffer.Length = 0;
                    }
                    ended = openStreams == 0 && buffer.Length == 0;
                }
                if (chunk != null)
                {
                    lastData = DateTime.Now;
                    asked = false;
                    carry.Append(chunk);
                    string text = carry.ToString();
                    carry.Length = 0;
                    text = text.Replace(PromptText, MarkStart + "P" + MarkEnd).Replace(ContinueText, MarkStart + "C" + MarkEnd);
                    // A prompt cut at the end of this chunk is kept for the next one.
                    string tail = "";
                    for (int k = Math.Min(text.Length, PromptText.Length - 1); k > 0; k--)
                    {
                        if (text.EndsWith(PromptText.Substring(0, k), StringComparison.Ordinal) || text.EndsWith(ContinueText.Substring(0, k), StringComparison.Ordinal))
                        {
                            tail = text.Substring(text.Length - k);
                            text = text.Substring(0, text.Length - k);
                            break;
                        }
                    }
                    int pos = 0;
                    while (pos < text.Length)
                    {
                        int s = text.IndexOf(MarkStart, pos);
                        if (s < 0)
                        {
                            if (begun) Output(text.Substring(pos), line, deliver);
                            pos = text.Length;
                            break;
                        }
                        if (begun && s > pos) Output(text.Substring(pos, s - pos), line, deliver);
                        int e = text.IndexOf(MarkEnd, s + 1);
                        if (e < 0)
                        {
                            carry.Append(text.Substring(s));
                            pos = text.Length;
                            break;
                        }
                        string mark = text.Substring(s + 1, e - s - 1);
                        pos = e + 1;
                        if (mark == "P" || mark == "C")
                        {
                            FlushLine(line, deliver);
                            if (mark == "C")
                            {
                                // R waits for the rest of an unfinished command line: end it.
                                Send("");
                                continue;
                            }
                            return marks;
                        }
                        if (mark == "B") { begun = true; continue; }
                        if (mark.StartsWith("S")) { FlushLine(line, deliver); ShowFiles(mark.Substring(1).Split('\t')); continue; }
                        marks.Add(mark);
                    }
                    carry.Append(tail);
                    continue;
                }
                if (ended)
                {
                    FlushLine(line, deliver);
                    return marks;
                }
                // No new text: if R now waits for a line of input, ask the device for it.
                if (begun && !asked && (DateTime.Now - lastData).TotalMilliseconds >= 200 && WaitsForInput())
                {
                    lock (bufferLock) { if (buffer.Length > 0) continue; }
                    string prompt = line.ToString();
                    FlushLine(line, deliver);
                    string answer = device != null ? device.ReadConsole(prompt, 4096, true) : "";
                    asked = true;
                    Send((answer ?? "").Replace("\r", "").Replace("\n", " "));
                }
            }
        }

        /// <summary>R's file.show (text help pages, page ...) goes to the device's ShowFiles, as R.NET hands on R_ShowFiles. p: delete, title, then file and header pairs.</summary>
        private void ShowFiles(string[] p)
        {
            int n = (p.Length - 2) / 2;
            string[] files = new string[n], headers = new string[n];
            for (int i = 0; i < n; i++) { files[i] = p[2 + 2 * i]; headers[i] = p[3 + 2 * i]; }
            if (device != null) device.ShowFiles(files, headers, p[1], p[0] == "1", "");
        }

        private void Output(string text, StringBuilder line, bool deliver)
        {
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\n') continue;
                line.Append(text, start, i + 1 - start);
                start = i + 1;
                FlushLine(line, deliver);
            }
            if (start < text.Length) line.Append(text, start, text.Length - start);
        }

        private void FlushLine(StringBuilder line, bool deliver)
        {
            if (line.Length == 0) return;
            string s = line.ToString();
            line.Length = 0;
            if (deliver && device != null) device.WriteConsole(s, s.Length, ConsoleOutputType.Output);
        }

        /// <summary>
        /// True when the R process sleeps in select/poll without a time-out, which is how it waits for console
        /// input (a sleeping Sys.sleep has a time-out), or in select with a time-out (once tcltk is loaded R polls
        /// its events every few ms) on a read set holding stdin (Sys.sleep leaves stdin out). Read from /proc;
        /// where the syscall is not readable, true.
        /// </summary>
        private bool WaitsForInput()
        {
            try
            {
                string sys = File.ReadAllText("/proc/" + process.Id.ToString(CultureInfo.InvariantCulture) + "/syscall").Trim();
                string[] f = sys.Split(' ');
                if (f[0] == "running") return false;
                if (f[0] == "270" || f[0] == "23") return f.Length > 5 && (f[5] == "0x0" || ReadsStdin(f[2])); // pselect6 / select
                if (f[0] == "7") return f.Length > 3 && f[3] == "0xffffffffffffffff"; // poll: time-out -1
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>True when the fd_set at address readfds (hex) of the R process holds fd 0; false where not readable.</summary>
        private bool ReadsStdin(string readfds)
        {
            try
            {
                using (FileStream mem = new FileStream("/proc/" + process.Id.ToString(CultureInfo.InvariantCulture) + "/mem", FileMode.Open, FileAccess.Read))
                {
                    mem.Seek(Convert.ToInt64(readfds.Substring(2), 16), SeekOrigin.Begin);
                    return readfds != "0x0" && (mem.ReadByte() & 1) == 1;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region text helpers

        private static string RString(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            if (s == "\\NA") return null;
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char d = s[++i];
                    if (d == 'n') sb.Append('\n');
                    else if (d == 'r') sb.Append('\r');
                    else sb.Append(d);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>R side of the protocol, kept in an attached environment so that rm(list = ls()) leaves it.</summary>
        private const string BootCode = @"
options(prompt = ""<#RWZ:P#>"", continue = ""<#RWZ:C#>"")
sink(stdout(), type = ""message"")
local({
  rwz <- new.env(parent = baseenv())
  local(envir = rwz, {
    vals <- new.env(parent = emptyenv())
    nextid <- 0L
    ourcall <- quote(base::eval(expr, envir = globalenv()))
    # markers go to the message stream, which stays on the console while the output is sunk to a file
    mark <- function(...) { cat(""\001"", ..., ""\002"", sep = """", file = stderr()); flush(stderr()) }
    clean <- function(x) gsub(""[\001\002]"", """", x)
    enc <- function(x) {
      x <- enc2utf8(as.character(x))
      r <- gsub(""\\"", ""\\\\"", x, fixed = TRUE)
      r <- gsub(""\n"", ""\\n"", r, fixed = TRUE)
      r <- gsub(""\r"", ""\\r"", r, fixed = TRUE)
      r[is.na(x)] <- ""\\NA""
      r
    }
    callof <- function(cond) {
      call <- conditionCall(cond)
      if (is.null(call) || identical(call, ourcall)) NULL else deparse(call, nlines = 1L)[1L]
    }
    errtext <- function(e) {
      msg <- conditionMessage(e); dcall <- callof(e)
      if (is.null(dcall)) return(paste0(""Error: "", msg, ""\n""))
      sep <- if (nchar(dcall) + nchar(msg) > 70L) ""\n  "" else "" ""
      paste0(""Error in "", dcall, "" :"", sep, msg, ""\n"")
    }
    prwarn <- function(ws) {
      n <- length(ws)
      if (n == 0L) return(invisible())
      one <- function(w) { dcall <- callof(w); if (is.null(dcall)) conditionMessage(w) else paste0(""In "", dcall, "" : "", conditionMessage(w)) }
      if (n == 1L) cat(""Warning message:\n"", one(ws[[1L]]), ""\n"", sep = """", file = stderr())
      else cat(""Warning messages:\n"", paste0(seq_len(n), "": "", vapply(ws, one, """"), collapse = ""\n""), ""\n"", sep = """", file = stderr())
    }
    seterr <- function(txt) .Internal(seterrmessage(txt))
    runhandler <- function() {
      h <- getOption(""error"")
      if (is.null(h)) return(invisible())
      try(if (is.function(h)) h() else base::eval(h, globalenv()), silent = TRUE)
    }
    eval <- function(file) {
      mark(""B"")
      exprs <- tryCatch(parse(text = readLines(file, encoding = ""UTF-8"", warn = FALSE), keep.source = FALSE), error = function(e) e)
      if (inherits(exprs, ""condition"")) {
        txt <- paste0(""Error: "", conditionMessage(exprs), ""\n"")
        cat(txt, file = stderr()); seterr(txt)
        mark(""E"", clean(conditionMessage(exprs)))
        return(invisible())
      }
      if (length(exprs) == 0L) { mark(""N""); return(invisible()) }
      value <- NULL
      for (i in seq_along(exprs)) {
        expr <- exprs[[i]]
        err <- NULL
        warns <- list()
        value <- withCallingHandlers(
          tryCatch(base::eval(expr, envir = globalenv()), error = function(e) { err <<- e; NULL }),
          warning = function(w) { warns[[length(warns) + 1L]] <<- w; invokeRestart(""muffleWarning"") })
        if (!is.null(err)) {
          txt <- errtext(err)
          cat(txt, file = stderr()); prwarn(warns); seterr(txt); runhandler()
          mark(""X"", clean(conditionMessage(err)))
          return(invisible())
        }
        prwarn(warns)
      }
      nextid <<- nextid + 1L
      assign(as.character(nextid), value, envir = vals)
      old <- as.character(nextid - 20L)
      if (exists(old, envir = vals, inherits = FALSE)) rm(list = old, envir = vals)
      isvec <- typeof(value) %in% c(""logical"", ""integer"", ""double"", ""complex"", ""character"", ""raw"", ""list"", ""expression"")
      ismat <- isvec && length(attr(value, ""dim"")) == 2L
      mark(""V"", nextid, ""|"", as.integer(isvec), ""|"", as.integer(ismat))
      invisible()
    }
    # R's pager: the files are shown by the device (help pages without the backspace underlining of titles)
    pager <- function(files, header, title, delete.file)
      mark(""S"", as.integer(delete.file), ""\t"", clean(title), ""\t"", paste(clean(rbind(files, rep_len(header, length(files)))), collapse = ""\t""))
    fetch <- function(id, what, file) {
      ok <- tryCatch({
        v <- get(as.character(id), envir = vals, inherits = FALSE)
        out <- switch(what,
          chr = enc(as.character(v)),
          attr = enc(names(attributes(v))),
          mat = {
            d <- attr(v, ""dim""); if (length(d) != 2L) d <- c(length(v), 1L)
            cn <- dimnames(v)[[2L]]
            c(d[1L], d[2L], if (is.null(cn)) ""0"" else c(""1"", enc(cn)), enc(as.character(v)))
          })
        writeLines(out, file, useBytes = TRUE)
        TRUE
      }, error = function(e) FALSE)
      if (ok) mark(""OK"") else mark(""FAIL"")
      invisible()
    }
  })
  assign("".rwz"", rwz, envir = attach(NULL, name = ""rwz:tools""))
  options(pager = rwz$pager)
  tools::Rd2txt_options(underline_titles = FALSE)
})
";
        #endregion
    }
}
