/*
 * Runs the built console programs under mono inside script, which gives each one a
 * pseudo-terminal, and checks what they print. Each test starts a Terminal, polls its output with
 * a regex until enough matches appear, and sends keys to its standard input. It then checks that
 * the program exits and what the output holds. Output lines arrive on another thread and are
 * collected under a lock. Disposing kills a process that is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

/// <summary>The built programs, each driven through a pseudo-terminal as a user runs it.</summary>
public class ProgramTests
{
    [Fact]
    public void RouterProgramSendsEachRequestToTheNextHost()
    {
        using (var terminal = new Terminal("WCFRoutingPlus/bin/Debug/net48/WCFRoutingPlus.exe"))
        {
            terminal.WaitFor("Terminate", 1);
            // Eleven presses, one more than the ten hosts in the expected list, so the last reply
            // shows the wrap back to HostEndPoint1. Waiting for the i-th reply keeps each press
            // from being sent before the previous one is answered.
            for (int i = 1; i <= 11; i++)
            {
                terminal.Send("\r");
                terminal.WaitFor(@"HostEndPoint\d+\s+[A-Z]{7,13}\s", i);
            }
            terminal.Send("q");
            Assert.True(terminal.Exited);
            var hosts = Regex.Matches(terminal.Output, @"Request came from : net.pipe://localhost/services/HostEndPoint(\d+)").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.Equal("1 2 3 4 5 6 7 8 9 10 1", string.Join(" ", hosts));
        }
    }

    [Fact]
    public void RouterProgramEndsWhenItsPortIsTaken()
    {
        // With loopback port 8000 held here, the program is expected to end by itself without
        // serving any request.
        var port = new TcpListener(IPAddress.Loopback, 8000);
        port.Start();
        try
        {
            using (var terminal = new Terminal("WCFRoutingPlus/bin/Debug/net48/WCFRoutingPlus.exe"))
            {
                Assert.True(terminal.Exited);
                Assert.DoesNotContain("Request came from", terminal.Output);
            }
        }
        finally { port.Stop(); }
    }

    [Fact]
    public void ConfiguredRouterProgramRepliesUntilAKey()
    {
        using (var terminal = new Terminal("Test/bin/Debug/net48/Test.exe"))
        {
            terminal.WaitFor(@"Request came from : \S+\s+[A-Z]{7,13}\s", 3);
            terminal.Send("q");
            Assert.True(terminal.Exited);
            var sources = Regex.Matches(terminal.Output, @"Request came from : (\S+)").Cast<Match>().Select(m => m.Groups[1].Value);
            Assert.All(sources, source => Assert.Equal("net.pipe://localhost/services/jotter", source));
        }
    }

    private sealed class Terminal : IDisposable
    {
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _process;

        public Terminal(string program)
        {
            // The program paths are taken relative to the folder four levels above the test's
            // output folder.
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", program);
            // script's -q quiets its own messages, -e returns the child's exit code, -f flushes
            // output at once, and -c gives the command. The typescript goes to /dev/null.
            _process = Process.Start(new ProcessStartInfo("script", $"-qefc \"mono {exe}\" /dev/null") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // At end of stream e.Data is null, which appends an empty line.
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        // After Main returns, Mono at times waits over 40 s for an idle thread-pool worker to retire.
        public bool Exited => _process.WaitForExit(90000);

        /// <summary>
        /// Matches are counted over the whole output, so count is cumulative. Polling every 100 ms
        /// for 300 tries gives about 30 s before the test fails with the output in its message.
        /// </summary>
        public void WaitFor(string pattern, int count)
        {
            for (int tries = 0; Regex.Matches(Output, pattern).Count < count; tries++)
            {
                Assert.True(tries < 300, $"No {pattern} #{count} in:\n{Output}");
                Thread.Sleep(100);
            }
        }

        public void Send(string keys)
        {
            _process.StandardInput.Write(keys);
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
        }
    }
}
