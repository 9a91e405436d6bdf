/*
 * Runs a shell command synchronously, either through cmd.exe /c or by handing the text to
 * powershell.exe. Each line of standard output and standard error is echoed to the console when
 * showconsole is set and collected into one string, which is returned after the process exits. The
 * process exit code is not returned.
 */
using System;
using System.Diagnostics;

namespace roustabout {
    public class Runner {
        public static string RunCommand(string command, bool showconsole = true) {
            var output = new System.Text.StringBuilder();
            using Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.Arguments = $"/c {command}";
            // Stream redirection needs UseShellExecute off.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.OutputDataReceived += (s, e) => {
                if (showconsole) {
                    Console.WriteLine(e.Data);
                }
                // Lines are appended without separators, so the returned text loses line breaks; a
                // null end-of-stream marker appends nothing. Both streams' events append, one at a
                // time.
                lock (output) output.Append(e.Data);
            };
            p.ErrorDataReceived += (s, e) => {
                if (showconsole) {
                    Console.WriteLine(e.Data);
                }
                lock (output) output.Append(e.Data);
            };
            p.Start();
            // Asynchronous reads start after Start and before WaitForExit, so neither pipe fills
            // and blocks the child; the parameterless WaitForExit also waits for both streams to
            // finish, so the returned text is complete.
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            return output.ToString();
        }


        public static string RunPSCommand(string command, bool showconsole = true) {
            var output = new System.Text.StringBuilder();
            using Process p = new Process();
            p.StartInfo.FileName = "powershell.exe";
            // The text goes to powershell.exe as raw arguments, which it runs as a command;
            // nothing is quoted or wrapped.
            p.StartInfo.Arguments = command;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.OutputDataReceived += (s, e) => {
                if (showconsole) {
                    Console.WriteLine(e.Data);
                }
                lock (output) output.Append(e.Data);
            };
            p.ErrorDataReceived += (s, e) => {
                if (showconsole) {
                    Console.WriteLine(e.Data);
                }
                lock (output) output.Append(e.Data);
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            return output.ToString();
        }
    }
}
