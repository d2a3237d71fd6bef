using System;
using System.Diagnostics;
using System.Threading;

namespace ElnoZa.Tests
{
    // Starts the ElnoZa stand-in (stubs/ElnoZaServer) on localhost:3152 once for the tests, and stops it after them.
    public sealed class StandIn : IDisposable
    {
        Process server;

        public StandIn()
        {
            Run();
        }

        // Starts the stand-in afresh: it knows no session from before.
        public void Run()
        {
            server = Start("ElnoZaServer.dll");
            ManualResetEventSlim listening = new ManualResetEventSlim();
            server.OutputDataReceived += (s, e) => { if (e.Data?.Contains("Now listening") == true) listening.Set(); };
            // Both redirected streams are read so the server does not block on a full pipe.
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            // Waits at most 30 seconds for the start-up line, then goes on without it.
            listening.Wait(TimeSpan.FromSeconds(30));
        }

        // Runs a program built beside the tests as `dotnet <dll> <args>`.
        public static Process Start(string dll, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(dll);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        public void Dispose()
        {
            // Kills the whole process tree started through dotnet.
            server.Kill(true);
            server.WaitForExit();
        }
    }
}
