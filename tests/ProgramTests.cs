/*
 * xUnit tests that start the built program with dotnet in a fresh temporary folder alongside
 * copies of /bin/sleep, named after the processes it should notice, then poll until the expected
 * effect shows up. Each test builds its own layout, starts the program and waits with WaitUntil;
 * the program's stdout is gathered into a shared buffer under a lock. Every process started goes
 * into one list, which Dispose kills before deleting the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace DP.Tests
{
    // One class, so the tests never run side by side: the program closes every "game" on the machine.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("watcher").FullName;
        private readonly List<Process> started = new List<Process>();
        private readonly StringBuilder output = new StringBuilder();

        [Fact]
        public void KeywordMatchClosesGameLogsAndLeavesTheMatchRunning()
        {
            Process game = StartCopyOfSleep("game");
            Process tool = StartCopyOfSleep("myhacktool");
            StartProgram();
            string logPath = Path.Combine(folder, "log.txt");

            // The log can exist before it has any text in it, so the length check makes the test
            // wait for the first line to be written.
            Assert.True(WaitUntil(() => game.HasExited && File.Exists(logPath) && File.ReadAllText(logPath).Length > 0));
            Assert.EndsWith("Processo myhacktool detectado. game.exe fechado.", File.ReadAllLines(logPath)[0]);
            // Only "game" is closed; the process that matched the keyword must keep running.
            Assert.False(tool.HasExited);
        }

        [Fact]
        public void ErrorOnOneProcessIsPrintedAndTheScanGoesOn()
        {
            // A directory at the log's path makes writing the log fail, which forces the error
            // branch.
            Directory.CreateDirectory(Path.Combine(folder, "log.txt"));
            Process game = StartCopyOfSleep("game");
            StartCopyOfSleep("myhacktool");
            Process program = StartProgram();

            Assert.True(WaitUntil(() => game.HasExited && Output().Contains("Erro ao verificar o processo:")));
            Assert.False(program.HasExited);
        }

        [Fact]
        public void ProcessDigestIsTheExecutablesLowercaseHexOrEmptyOnFailure()
        {
            MethodInfo digest = Type.GetType("DP.Program, Program", true)
                .GetMethod("GetProcessSHA256", BindingFlags.NonPublic | BindingFlags.Static);
            Process process = StartCopyOfSleep("hashed");
            // The expected value is the SHA-256 of the executable file itself, written as
            // lowercase hex.
            string expected = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(folder, "hashed"))));

            Assert.Equal(expected, digest.Invoke(null, new object[] { process }));

            // The process is killed and waited on, so the digest method runs on an exited process
            // and must return an empty string.
            Process exited = StartCopyOfSleep("exited");
            exited.Kill();
            exited.WaitForExit();
            Assert.Equal(string.Empty, digest.Invoke(null, new object[] { exited }));
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(folder, true);
        }

        private Process StartCopyOfSleep(string name)
        {
            string path = Path.Combine(folder, name);
            // The copy's file name becomes the process name the program sees.
            File.Copy("/bin/sleep", path);
            return Start(new ProcessStartInfo(path, "60"));
        }

        private Process StartProgram()
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Program.dll"));
            // The program runs in the test folder, so its relative log.txt lands there.
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            Process program = Start(info);
            // OutputDataReceived fires on another thread, so appends share the lock used by
            // Output.
            program.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            };
            program.BeginOutputReadLine();
            return program;
        }

        private Process Start(ProcessStartInfo info)
        {
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        private string Output()
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // The condition is polled every 100 ms for up to 10 seconds; it returns false once the
            // deadline passes without a match.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
