/*
 * Every three seconds, each process not on a name allowlist is checked in two steps: the SHA-256
 * of its executable is compared with a fixed digest, then its name is checked against keywords. A
 * match of either kind kills every process named "game", appends a line to log.txt and stops
 * scanning the current snapshot. Only a digest match also kills the matched process. An error on a
 * single process is printed and the scan moves on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace DP
{
    class Program
    {
        /// <summary>
        /// Lowercase hex with no separators, the format GetProcessSHA256 returns, so plain string
        /// equality works.
        /// </summary>
        private static readonly string TargetSHA256 = "37bb7ba2590773884017988b6a0eb3ebb1a24f2add9781805af98699d3d0c50a";

        static void Main(string[] args)
        {
            // Compared with the bare process name, ignoring case. A listed process is neither
            // hashed nor checked by keyword.
            string[] systemProcesses = new string[] { "explorer", "dwm", "svchost", "taskhostw", "winlogon", "csrss", "spoolsv", "taskmgr", "wininit", "smss", "spoolsv", "control", "usbmon", "hidserv", "winusb", "hidparse", "nvxdsync", "nvcontainer", "nvtray", "NVIDIA GeForce Experience", "RadeonSettings", "igfxtray", "igfxpers", "ds4windows", "XBoxGameBar", "vJoyInterface", "realtekhd", "audioendpointbuilder", "Logitech Gaming Software", "LogiOptions", "Corsair Utility Engine", "SteelSeries Engine", "Razer Synapse", "StartMenuExperienceHost" };

            while (true)
            {
                Process[] processes = Process.GetProcesses();

                foreach (Process process in processes)
                {
                    try
                    {
                        string processNameLower = process.ProcessName.ToLower();

                        // Ignora processos do sistema
                        if (systemProcesses.Contains(processNameLower, StringComparer.OrdinalIgnoreCase))
                            continue;

                        // Verifica o SHA256 do processo
                        string processHash = GetProcessSHA256(process);
                        // GetProcessSHA256 returns an empty string on any failure, and an empty
                        // string never equals the target.
                        if (!string.IsNullOrEmpty(processHash) && processHash == TargetSHA256)
                        {
                            CloseGameProcess();
                            LogProcess($"SHA256 Match: {process.ProcessName}");
                            process.Kill(); // Mata o processo associado ao hash
                            // Leaves the foreach, so the remaining processes in this snapshot are
                            // only checked on the next pass.
                            break;
                        }

                        // Verifica se o processo é considerado malicioso
                        if (IsMaliciousProcess(process.ProcessName))
                        {
                            CloseGameProcess();
                            LogProcess(process.ProcessName);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Erro ao verificar o processo: {ex.Message}");
                        continue;
                    }
                }
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                Thread.Sleep(3000); // Intervalo para verificar os processos novamente
            }
        }

        private static bool IsMaliciousProcess(string processName)
        {
            string[] maliciousKeywords = new string[] { "cheatengine", "processhacker", "x32dbg", "fiddler", "hxd", "ollydbg", "wireshark", "hack", "WPE PRO", "WPePro 0.9a", "WPePro 1.3", "ArtMoney" };
            // A keyword may appear anywhere in the name and case is ignored, so a process named
            // "lifehacker" matches on "hack".
            return maliciousKeywords.Any(keyword => processName.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        private static void CloseGameProcess()
        {
            try
            {
                // Looks up the name without ".exe". If no such process runs, nothing happens. A
                // failing Kill skips the rest of the kills through the catch.
                Process[] gameProcesses = Process.GetProcessesByName("game");
                foreach (Process gameProcess in gameProcesses)
                {
                    using (gameProcess)
                    {
                        gameProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erro ao fechar game.exe: {ex.Message}");
            }
        }

        private static void LogProcess(string processName)
        {
            string logFilePath = "log.txt";
            // Uses local time in the current culture's format. The relative path places the file
            // in the working directory.
            string logMessage = $"{DateTime.Now}: Processo {processName} detectado. game.exe fechado.";
            File.AppendAllText(logFilePath, logMessage + Environment.NewLine);
        }

        private static string GetProcessSHA256(Process process)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    // MainModule throws for processes that cannot be opened, and the catch turns
                    // that into an empty string.
                    string processPath = process.MainModule.FileName;
                    if (!File.Exists(processPath)) return string.Empty;

                    using (FileStream stream = File.OpenRead(processPath))
                    {
                        byte[] hashBytes = sha256.ComputeHash(stream);
                        // For example, the bytes 0xAB, 0x01 become "AB-01", then "ab01", matching
                        // the format of TargetSHA256.
                        return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
                    }
                }
            }
            catch (Exception)
            {
                // Processos protegidos do sistema ou com permissões restritas
                return string.Empty;
            }
        }
    }
}
