/*
 * Entry point for a tool that either runs a bundled PowerShell kit without a window (/S) or opens
 * a WPF window. On the silent path, Motor extracts the embedded kit.zip into a fresh temp folder,
 * runs n-vitals.ps1 from it, returns the script's exit code as the process exit code, and then
 * deletes the folder. Preparar must run before Info, Iniciar or CorrerYEsperar, because it sets
 * Kit and Carpeta. Iniciar instead streams output lines and the exit code to callbacks, and only
 * that path sets the process that Corriendo and Detener act on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;

namespace BelsaTra
{
    public static class Programa
    {
        public const string VERSION = "2.5";
        public static string Nombre { get { return "n·vitals"; } }

        [STAThread]
        public static int Main(string[] args)
        {
            // Flags match whole arguments, ignoring case, so "/s" counts and "/S:x" does not.
            bool silencioso = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
            bool revisarSinReparar = args.Any(a => a.Equals("/REVISAR", StringComparison.OrdinalIgnoreCase));

            if (silencioso)
            {
                var motor = new Motor();
                try
                {
                    motor.Preparar();
                    // Any exception, including one from Preparar, returns 1, and the finally still
                    // removes whatever temp folder was created.
                    return motor.CorrerYEsperar(revisarSinReparar);
                }
                catch { return 1; }
                finally { motor.Limpiar(); }
            }

            return AbrirVentana(revisarSinReparar);
        }

        // The window is built in its own method, so a silent run loads no WPF assembly (Mono has
        // none).
        static int AbrirVentana(bool revisarSinReparar)
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            AlbeRo.Arranque.Proteger(app, Nombre);
            var pantalla = new Pantalla(revisarSinReparar);
            // Run blocks until the window closes and returns the application's exit code.
            return app.Run(pantalla.V.W);
        }
    }

    public class Motor
    {
        public string Carpeta, Kit;
        Process p;

        public void Preparar()
        {
            // Eight hex characters of a new GUID give each run its own folder.
            Carpeta = Path.Combine(Path.GetTempPath(), "n-vitals-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Kit = Path.Combine(Carpeta, "kit");
            Directory.CreateDirectory(Kit);
            using (var stream = AlbeRo.Recursos.Abrir("kit.zip"))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var e in zip.Entries)
                {
                    // Entries with an empty Name are directory entries, so nothing is extracted
                    // for them.
                    if (string.IsNullOrEmpty(e.Name)) continue;
                    string destino = Path.GetFullPath(Path.Combine(Kit, e.FullName));
                    // After full-path resolution, entries whose target does not begin with the kit
                    // path, such as ones with "..", are skipped.
                    if (!destino.StartsWith(Kit, StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    e.ExtractToFile(destino, true);
                }
            }
        }

        static string PowerShell()
        {
            string windir = Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows";
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, so
            // Sysnative is used to reach the 64-bit PowerShell.
            string carpeta = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return Path.Combine(windir, carpeta, @"WindowsPowerShell\v1.0\powershell.exe");
        }

        ProcessStartInfo Info(bool soloRevisar)
        {
            // Paths go inside single-quoted PowerShell strings, where a quote is escaped by
            // doubling it. $LASTEXITCODE starts at 1, so a script that never runs (removed or
            // blocked by an antivirus) ends with 1, not 0.
            string script = Path.Combine(Kit, "n-vitals.ps1").Replace("'", "''");
            string kit = Kit.Replace("'", "''");
            string comando = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $LASTEXITCODE=1; & '" + script + "' -Kit '" + kit + "'"
                + (soloRevisar ? " -SoloRevisar" : "") + "; exit $LASTEXITCODE";
            // Bypass lets the unsigned extracted script run whatever the machine's execution
            // policy is.
            return new ProcessStartInfo(PowerShell(), "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + comando + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Carpeta,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
        }

        /// <summary>
        /// Callbacks run on thread-pool threads. Standard error lines are indented two spaces and
        /// blank ones are dropped, while blank standard output lines are kept.
        /// </summary>
        public void Iniciar(bool soloRevisar, Action<string> linea, Action<int> fin)
        {
            p = new Process { StartInfo = Info(soloRevisar), EnableRaisingEvents = true };
            // Strips any byte-order mark that UTF-8 output may carry at its start.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) linea(e.Data.Replace("\uFEFF", "")); };
            p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) linea("  " + e.Data); };
            // WaitForExit here lets the asynchronous readers finish before fin is called. If
            // ExitCode throws, fin receives 1.
            p.Exited += (s, e) => { int c = 1; try { p.WaitForExit(); c = p.ExitCode; } catch { } fin(c); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        public int CorrerYEsperar(bool soloRevisar)
        {
            var info = Info(soloRevisar);
            // Output is not redirected, so the script writes straight to the inherited console.
            info.RedirectStandardOutput = false;
            info.RedirectStandardError = false;
            // An encoding is only allowed on a redirected stream.
            info.StandardOutputEncoding = null;
            info.StandardErrorEncoding = null;
            using (var proceso = Process.Start(info))
            {
                proceso.WaitForExit();
                return proceso.ExitCode;
            }
        }

        /// <summary>
        /// HasExited can throw, for example on a process that never started; that case counts as
        /// not running.
        /// </summary>
        public bool Corriendo { get { try { return p != null && !p.HasExited; } catch { return false; } } }

        public void Detener() { try { if (Corriendo) p.Kill(); } catch { } }

        /// <summary>
        /// Errors such as files still in use are ignored, which can leave the temp folder behind.
        /// </summary>
        public void Limpiar() { try { if (Carpeta != null && Directory.Exists(Carpeta)) Directory.Delete(Carpeta, true); } catch { } }
    }

    public class Revision
    {
        public string Estado, Nombre, Detalle;
    }
}
