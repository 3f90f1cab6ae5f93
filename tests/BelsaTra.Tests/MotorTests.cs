/*
 * Exercises the engine end to end: each test builds a small drive tree in its own temp folder,
 * runs Motor (or the built executable) against it, then checks the log lines, the files left on
 * disk and the exit code. Correr captures every log line into lineas through the callback passed
 * to Iniciar, waits for the completion callback and always calls Limpiar afterwards. The
 * constructor points the process-wide windir and UNIDAD_C variables at the checkout and at this
 * test's folder before any run, and Dispose deletes that folder. The exit codes checked are 0 when
 * nothing is left failing, 2 when a failure remains and 1 when the run could not be made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BelsaTra.Tests
{
    /// <summary>
    /// Runs the engine as Pantalla does, through Motor.Preparar and Motor.Iniciar, with the
    /// PowerShell stand-in (windir at stubs/Windows) and a temp folder as drive C: (UNIDAD_C).
    /// </summary>
    public class MotorTests : IDisposable
    {
        /// <summary>
        /// Computed once per test class load by walking up from the build output folder.
        /// </summary>
        static readonly string Checkout = BuscarCheckout();
        /// <summary>
        /// The 16-byte header that every SQLite database file begins with; files carrying it count
        /// as sound in these tests.
        /// </summary>
        static readonly byte[] Sqlite = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// A fresh folder per test instance, so tests never see each other's files.
        /// </summary>
        readonly string unidad = Path.Combine(Path.GetTempPath(), "nv-" + Guid.NewGuid().ToString("N"));
        string Pos(string ruta) { return Path.Combine(unidad, "belvatecPOS", ruta); }

        static string BuscarCheckout()
        {
            // If no ancestor holds a stubs folder, GetDirectoryName eventually returns null and
            // Path.Combine throws, failing the class rather than looping forever.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        static void Escribir(string ruta, byte[] datos)
        {
            // Creates any missing parent folders, so callers can write nested paths directly.
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllBytes(ruta, datos);
        }

        /// <summary>
        /// For example, Base("stock") is the header followed by the bytes of "stock", so each
        /// database has distinct contents and a restored copy can be compared byte for byte with
        /// its backup.
        /// </summary>
        static byte[] Base(string contenido) { return Sqlite.Concat(Encoding.ASCII.GetBytes(contenido)).ToArray(); }

        /// <summary>
        /// The program and its SQLite files, so that only the problems a test adds are left.
        /// </summary>
        void Programa()
        {
            // Creates the executable and both SQLite libraries under App, so the program and
            // SQLite checks report OK.
            Escribir(Pos(@"App/Factura.exe"), new byte[] { 0x4D, 0x5A });
            Escribir(Pos(@"App/System.Data.SQLite.dll"), new byte[1]);
            Escribir(Pos(@"App/x64/SQLite.Interop.dll"), new byte[1]);
        }

        /// <summary>
        /// A sound database, one only in Respaldo, one damaged with a sound backup, and damaged
        /// preferences in Config and in a user's .NET settings.
        /// </summary>
        void ConProblemas()
        {
            Programa();
            Escribir(Pos("Datos/ventas.db"), Base("ventas"));
            Escribir(Pos("Respaldo/ventas.db"), Base("ventas"));
            Escribir(Pos("Respaldo/clientes.db"), Base("clientes"));
            // Lacks the SQLite header, so the engine treats this copy as damaged while its backup
            // is sound.
            Escribir(Pos("Datos/stock.db"), Encoding.ASCII.GetBytes("basura"));
            Escribir(Pos("Respaldo/stock.db"), Base("stock"));
            Escribir(Pos("Config/app.config"), Encoding.ASCII.GetBytes("<configuration/>"));
            // An empty pref.xml and a 64-byte all-zero user.config are the damaged preferences,
            // while app.config holds a minimal element.
            Escribir(Pos("Config/pref.xml"), new byte[0]);
            Escribir(Path.Combine(unidad, "Users/ana/AppData/Local/Belvatec/Factura.exe_Url_x1/1.0.0.0/user.config"), new byte[64]);
        }

        public MotorTests()
        {
            // These are process-wide, so every Motor created later in the test resolves windir and
            // drive C: from here.
            Environment.SetEnvironmentVariable("windir", Path.Combine(Checkout, "stubs", "Windows"));
            Environment.SetEnvironmentVariable("UNIDAD_C", unidad);
        }

        List<string> lineas;

        int Correr(bool soloRevisar)
        {
            lineas = new List<string>();
            // Stays -1 unless the completion callback runs.
            int codigo = -1;
            var listo = new ManualResetEventSlim();
            var motor = new Motor();
            try
            {
                motor.Preparar();
                // Lines are added under a lock because the callbacks may run on a thread other
                // than the test's.
                motor.Iniciar(soloRevisar, l => { lock (lineas) lineas.Add(l); }, c => { codigo = c; listo.Set(); });
                // A run that never signals completion fails the test after two minutes instead of
                // hanging it.
                Assert.True(listo.Wait(TimeSpan.FromMinutes(2)), "el motor no terminó");
            }
            finally { motor.Limpiar(); }
            // Limpiar must remove the engine's working folder even when the run failed.
            Assert.False(Directory.Exists(motor.Carpeta));
            return codigo;
        }

        Dictionary<string, string> Archivos()
        {
            // The report folder is excluded so that writing a report does not count as a change,
            // and contents are base64 strings so dictionary equality compares them.
            return Directory.GetFiles(unidad, "*", SearchOption.AllDirectories)
                .Where(f => !f.Contains("Vitals"))
                .ToDictionary(f => f, f => Convert.ToBase64String(File.ReadAllBytes(f)));
        }

        /// <summary>
        /// Deletion errors are ignored so cleanup never hides a test's own result.
        /// </summary>
        public void Dispose() { try { Directory.Delete(unidad, true); } catch { } }

        [Fact]
        public void ReparaLaInstalacionYGuardaElInforme()
        {
            ConProblemas();
            int codigo = Correr(false);

            Assert.StartsWith("BelsaTra ", lineas[0]);
            Assert.Contains("Revisando bases de datos...", lineas);
            Assert.Contains(lineas, l => l.StartsWith("[ -- ] Equipo: "));
            Assert.Contains("[ OK ] ventas.db: Verificacion correcta", lineas);
            Assert.Contains("[REPARADO] clientes.db: faltaba en Datos; se restauro del respaldo", lineas);
            Assert.Contains("[REPARADO] stock.db: estaba danada; se aparto como stock.db.danada y se restauro del respaldo", lineas);
            Assert.Contains(lineas, l => l.StartsWith("[REPARADO] Preferencias: ") && l.EndsWith("pref.xml estaba danado; se aparto como pref.xml.danado"));
            Assert.Contains(lineas, l => l.StartsWith("[REPARADO] Preferencias: ") && l.EndsWith("user.config estaba danado; se aparto como user.config.danado"));
            Assert.Contains("[ OK ] Programa: Factura.exe sin numero de version", lineas);
            Assert.Contains("[ OK ] SQLite: System.Data.SQLite.dll y SQLite.Interop.dll en App", lineas);

            // Datos now holds exact copies of the backups, and the damaged original is kept beside
            // them.
            Assert.Equal(Base("clientes"), File.ReadAllBytes(Pos("Datos/clientes.db")));
            Assert.Equal(Base("stock"), File.ReadAllBytes(Pos("Datos/stock.db")));
            Assert.Equal("basura", File.ReadAllText(Pos("Datos/stock.db.danada")));
            Assert.True(File.Exists(Pos("Config/pref.xml.danado")));
            Assert.False(File.Exists(Pos("Config/pref.xml")));
            Assert.True(File.Exists(Pos("Config/app.config")));

            // Single also checks that exactly one report was written.
            string informe = Directory.GetFiles(Pos("Vitals")).Single();
            Assert.Matches(@"informe-\d{8}-\d{6}\.txt$", informe);
            // The last line names the report with a C: path, even though the drive is really the
            // temp folder; slashes are normalised before comparing.
            Assert.Equal(@"Informe guardado en C:\belvatecPOS\Vitals\" + Path.GetFileName(informe), lineas.Last().Replace('/', '\\'));
            // The report holds exactly the bracketed status lines, in the same order as the log.
            Assert.Equal(lineas.Where(l => l.StartsWith("[")), File.ReadAllLines(informe));

            Assert.DoesNotContain(lineas, l => l.StartsWith("[ FALLA ]"));
            // Everything damaged was repaired, so no failure remains and the code is 0.
            Assert.Equal(0, codigo);
        }

        [Fact]
        public void SoloRevisarNoCambiaNada()
        {
            ConProblemas();
            var antes = Archivos();
            int codigo = Correr(true);

            // With soloRevisar set, every file stays byte-identical and the problems are reported
            // as failures instead.
            Assert.Equal(antes, Archivos());
            Assert.DoesNotContain(lineas, l => l.StartsWith("[REPARADO]"));
            Assert.Contains("[ FALLA ] clientes.db: falta en Datos; al reparar se restaura del respaldo", lineas);
            Assert.Contains("[ FALLA ] stock.db: danada; al reparar se aparta como stock.db.danada y se restaura del respaldo", lineas);
            Assert.Contains(lineas, l => l.StartsWith("[ FALLA ] Preferencias: ") && l.EndsWith("user.config danado; al reparar se aparta como user.config.danado"));
            // Unrepaired problems give code 2.
            Assert.Equal(2, codigo);
        }

        [Fact]
        public void LoQueNoSeArreglaQuedaComoFalla()
        {
            // roto.db has no header and no backup, and viejo.db exists only as an empty backup, so
            // neither can be repaired.
            Escribir(Pos("Datos/roto.db"), Encoding.ASCII.GetBytes("x"));
            Escribir(Pos("Respaldo/viejo.db"), new byte[0]);
            Escribir(Pos("Config/app.config"), Encoding.ASCII.GetBytes("<configuration/>"));
            int codigo = Correr(false);

            Assert.Contains("[ FALLA ] roto.db: danada y sin respaldo sano; se aparto como roto.db.danada", lineas);
            Assert.True(File.Exists(Pos("Datos/roto.db.danada")));
            Assert.Contains("[ FALLA ] viejo.db: falta en Datos y el respaldo no sirve", lineas);
            Assert.False(File.Exists(Pos("Datos/viejo.db")));
            Assert.Contains(lineas, l => l.StartsWith("[ FALLA ] Programa: no se encontro C:") && l.EndsWith("Factura.exe"));
            Assert.Contains("[ FALLA ] SQLite: falta System.Data.SQLite.dll y SQLite.Interop.dll en App", lineas);
            // Only app.config exists among the preferences, hence a count of 1.
            Assert.Contains("[ OK ] Preferencias: archivos revisados: 1", lineas);
            Assert.Equal(2, codigo);
        }

        [Fact]
        public void LasRevisionesDeWindowsAvisanPorQueNoSePudieron()
        {
            // With only the program present, each Windows check can only warn.
            Programa();
            int codigo = Correr(false);

            foreach (string nombre in new[] { "Librerias", "Carpeta", "Defender", ".NET Framework", "Excel", "Hora", "Impresion", "Escritorio remoto" })
            {
                Assert.Contains(lineas, l => l.StartsWith("[ AVISO ] " + nombre + ": no se pudo "));
            }
            // Motor indents each line that came from standard error.
            Assert.DoesNotContain(lineas, l => l.StartsWith("  "));
            // Warnings alone keep the exit code at 0.
            Assert.Equal(0, codigo);
        }

        /// <summary>
        /// Runs the built executable as a separate process with the same two variables, returning
        /// its exit code.
        /// </summary>
        int Silencioso(string argumentos)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "n-vitals.exe") + "\" " + argumentos)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["windir"] = Path.Combine(Checkout, "stubs", "Windows");
            info.EnvironmentVariables["UNIDAD_C"] = unidad;
            using (var p = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so the child cannot block on
                // a full pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ElArranqueSilenciosoDevuelveElCodigoDelMotor()
        {
            Programa();
            // clientes.db exists only in Respaldo, so a repair restores it and a check reports a
            // failure.
            Escribir(Pos("Respaldo/clientes.db"), Base("clientes"));
            var antes = Archivos();

            // Check-only mode reports the failure with code 2 and changes no file.
            Assert.Equal(2, Silencioso("/S /REVISAR"));
            Assert.Equal(antes, Archivos());

            // A repair run restores the database, ends with code 0 and records the repair in a
            // report.
            Assert.Equal(0, Silencioso("/S"));
            Assert.Equal(Base("clientes"), File.ReadAllBytes(Pos("Datos/clientes.db")));
            Assert.Contains("[REPARADO] clientes.db: faltaba en Datos; se restauro del respaldo",
                Directory.GetFiles(Pos("Vitals"), "informe-*.txt").SelectMany(File.ReadAllLines));

            // An antivirus that removes the extracted engine: the run could not be made, so 1.
            var motor = new Motor();
            motor.Preparar();
            // The script is removed after Preparar has extracted it into Kit.
            File.Delete(Path.Combine(motor.Kit, "n-vitals.ps1"));
            // CorrerYEsperar returns the exit code synchronously, and Limpiar runs even if the
            // assertion fails.
            try { Assert.Equal(1, motor.CorrerYEsperar(false)); }
            finally { motor.Limpiar(); }
        }
    }
}
