/*
 * Runs ConfigDocScan as a child process through Ejecucion and checks its console output, the files
 * it writes and the files that hold the values of the registry keys it reads or changes. Each test
 * builds its own Ejecucion, seeds registry keys with CreaClave and reads them back through
 * ValoresClave. Parallel runs are turned off because EjecutaValidacion deletes and rereads
 * Validated.html in the shared DirectorioPrograma, and concurrent tests would race on that one
 * file.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ConfigDocScan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Xunit;

    /// <summary>
    /// Pruebas de los trabajos de ConfigDocScan, ejecutando el programa como proceso hijo.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Registry key paths handed to CreaClave and ValoresClave; the values are given as XML
        /// value elements.
        /// </summary>
        private const string ClaveRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string ClaveEdge = @"SOFTWARE\Policies\Microsoft\Edge";
        private const string ClaveChrome = @"SOFTWARE\Policies\Google\Chrome";
        private const string ClaveNet = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        [Fact]
        public void NumeroIncorrectoDeArgumentosMuestraElModoDeEjecucion()
        {
            // Only two of the four expected arguments are passed, so the program prints its usage
            // text instead of running a command.
            string salida = new Ejecucion().Ejecuta("Configurar", "DocScanHub.exe");

            Assert.Contains("Modo de Ejecución:", salida);
            Assert.Contains("ConfigDocScan.exe \"Comando (Configurar, QuitarConfiguracion)\" \"Ruta completa ejecutable docScan\" \"Nombre acceso directo\" \"Ruta icono\"", salida);
        }

        [Theory]
        [InlineData("Instalar", "{0}/DocScanHub.exe", "DocScan", "", "El primer parametro [Comando] debe tener uno de los siguientes valores: Configurar o QuitarConfiguracion.")]
        [InlineData("Configurar", "{0}/NoExiste.exe", "DocScan", "", "Parametro: [rutaExeDocScan], El archivo [{0}/NoExiste.exe] no existe.")]
        [InlineData("Configurar", "{0}/DocScanHub.txt", "DocScan", "", "Parametro: [rutaExeDocScan], El archivo [{0}/DocScanHub.txt] debe ser un ejecutable (.exe)")]
        [InlineData("Configurar", "{0}/DocScanHub.exe", "", "", "El tercer parametro [nombreAccesoDirecto] no debe estar vacio.")]
        [InlineData("Configurar", "{0}/DocScanHub.exe", "DocScan", "{0}/icono.png", "Parametro: [rutaIcono], El archivo [{0}/icono.png] debe ser un icono (.ico)")]
        public void ParametrosIncorrectosMuestranSuMensajeYNoConfiguranNada(string comando, string rutaExe, string nombre, string rutaIcono, string mensaje)
        {
            var ejecucion = new Ejecucion();
            // Creates empty files so the existence check passes and only the extension or
            // empty-value rule can fail; NoExiste.exe is deliberately never created.
            foreach (string archivo in new[] { "DocScanHub.exe", "DocScanHub.txt", "icono.png" })
            {
                File.WriteAllText(Path.Combine(ejecucion.Directorio, archivo), string.Empty);
            }

            string salida = ejecucion.Ejecuta(comando, string.Format(rutaExe, ejecucion.Directorio), nombre, string.Format(rutaIcono, ejecucion.Directorio));

            // After blank lines are removed, the output must be exactly the message and then the
            // exit prompt, so no other error or output is allowed.
            Assert.Equal(new[] { string.Format(mensaje, ejecucion.Directorio), "Presione cualquier tecla para salir..." }, salida.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // No DocScanHub.cfg may appear in ejecucion.Actual, which shows that a rejected call
            // configured nothing.
            Assert.False(File.Exists(Path.Combine(ejecucion.Actual, "DocScanHub.cfg")));
        }

        [Fact]
        public void SinArgumentosEscribeValidatedHtmlSegunElRegistro()
        {
            var ejecucion = new Ejecucion();
            // Release 378389 must mark the .NET line, while the next test shows that 378388 does
            // not, so this value is the lowest one accepted.
            ejecucion.CreaClave(ClaveNet, "<value name=\"Release\" type=\"int\">378389</value>");
            // The Edge key exists with no values, so the program must add
            // InsecurePrivateNetworkRequestsAllowed=1 and show the browser-restart notice.
            ejecucion.CreaClave(ClaveEdge);

            string html = EjecutaValidacion(ejecucion);

            Assert.DoesNotContain("@", html);
            Assert.Contains("checked", Linea(html, ".NET Framework 4.5 o superior"));
            Assert.Contains("checked", Linea(html, "TLS"));
            Assert.Contains("checked", Linea(html, "Edge"));
            Assert.DoesNotContain("checked", Linea(html, "Visual C++ 2005"));
            Assert.DoesNotContain("checked", Linea(html, "Visual C++ 2010"));
            Assert.DoesNotContain("checked", Linea(html, "Chrome"));
            Assert.DoesNotContain("display:none", Linea(html, "Reinicie el navegador"));
            // \s+ accepts any whitespace between the name and type attributes in the stored value.
            Assert.Matches("name=\"InsecurePrivateNetworkRequestsAllowed\"\\s+type=\"int\">1<", File.ReadAllText(ejecucion.ValoresClave(ClaveEdge)));

            // Con el valor ya establecido no hace falta reiniciar el navegador.
            html = EjecutaValidacion(ejecucion);

            Assert.Contains("checked", Linea(html, "Edge"));
            Assert.Contains("display:none", Linea(html, "Reinicie el navegador"));
        }

        [Fact]
        public void SinArgumentosNoMarcaUnFrameworkAnteriorNiUnaPoliticaDesactivada()
        {
            var ejecucion = new Ejecucion();
            ejecucion.CreaClave(ClaveNet, "<value name=\"Release\" type=\"int\">378388</value>");
            // With the policy explicitly set to 0, Chrome stays unchecked, the value is left at 0
            // and no restart notice is shown.
            ejecucion.CreaClave(ClaveChrome, "<value name=\"InsecurePrivateNetworkRequestsAllowed\" type=\"int\">0</value>");

            string html = EjecutaValidacion(ejecucion);

            Assert.DoesNotContain("checked", Linea(html, ".NET Framework 4.5 o superior"));
            Assert.DoesNotContain("checked", Linea(html, "Chrome"));
            Assert.Contains("display:none", Linea(html, "Reinicie el navegador"));
            Assert.Contains(">0<", File.ReadAllText(ejecucion.ValoresClave(ClaveChrome)));
        }

        [Fact]
        public void ConfigurarRegistraYLanzaLaTareaYQuitarConfiguracionLaElimina()
        {
            var ejecucion = new Ejecucion();
            // A DocScan startup entry that Configurar must remove from the Run key.
            ejecucion.CreaClave(ClaveRun, "<value name=\"DocScan\" type=\"string\">DocScanHub.exe</value>");
            string directorioExe = Path.Combine(ejecucion.Directorio, "DocScan", "bin");
            string rutaExe = Path.Combine(directorioExe, "DocScanHub.exe");
            Directory.CreateDirectory(directorioExe);
            // The executable is a shell script that creates marca.txt in its working directory,
            // and chmod makes it runnable.
            File.WriteAllText(rutaExe, "#!/bin/sh\ntouch marca.txt\n");
            Process.Start("chmod", "+x \"" + rutaExe + "\"").WaitForExit();
            string tarea = Path.Combine(ejecucion.Temporal, "Tasks", "DocScanStart");

            // Un DocScanHub en ejecución que se cierra en cuanto se le pide (sh recoge su salida al momento).
            string rutaHub = Path.Combine(ejecucion.Directorio, "DocScanHub");
            // A process named DocScanHub is running, so Configurar must close it.
            File.Copy("/bin/sleep", rutaHub);
            Process hub = Process.Start("sh", "-c \"'" + rutaHub + "' 60 & wait\"");

            ejecucion.Ejecuta("Configurar", rutaExe, "DocScan", string.Empty);

            // HasExited must be true as soon as Ejecuta returns, so the program ends the running
            // hub before it finishes.
            Assert.True(hub.HasExited);
            // The task file holds tab-separated lines: Exec, the executable path, empty arguments
            // and the working directory.
            Assert.Contains("Exec\t" + rutaExe + "\t\t" + directorioExe, File.ReadAllLines(tarea));
            // marca.txt in directorioExe proves the task was launched with that folder as its
            // working directory.
            Assert.True(File.Exists(Path.Combine(directorioExe, "marca.txt")));
            Assert.True(File.Exists(Path.Combine(directorioExe, "DocScanHub.cfg")));
            Assert.DoesNotContain("DocScan", File.ReadAllText(ejecucion.ValoresClave(ClaveRun)));

            ejecucion.Ejecuta("QuitarConfiguracion", rutaExe, "DocScan", string.Empty);

            Assert.False(File.Exists(tarea));
        }

        [Fact]
        public void UnErrorQuedaEnElLog()
        {
            var ejecucion = new Ejecucion();
            string rutaExe = Path.Combine(ejecucion.Directorio, "DocScanHub.exe");
            File.WriteAllText(rutaExe, string.Empty);

            // An empty command, with otherwise valid arguments, must make the program print an
            // "Error: " line.
            string salida = ejecucion.Ejecuta(string.Empty, rutaExe, "DocScan", string.Empty);

            // Groups[1] is empty when no line matches, so the NotEmpty check below also catches a
            // missing error line; TrimEnd removes the CR left by CRLF output.
            string mensaje = Regex.Match(salida, "^Error: (.*)$", RegexOptions.Multiline).Groups[1].Value.TrimEnd('\r');
            Assert.NotEmpty(mensaje);
            string log = File.ReadAllText(Path.Combine(ejecucion.Temporal, "DocScan", "Log", "log.txt"));
            // Without Multiline, ^ anchors to the start of log.txt, so the first entry must be a
            // timestamp, the exception type and the same message, which Regex.Escape matches
            // literally.
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d\.\d{3} : [\w.]+Exception: " + Regex.Escape(mensaje), log);
        }

        /// <summary>
        /// Ejecuta el programa sin argumentos y devuelve el Validated.html que escribió junto a él.
        /// </summary>
        private static string EjecutaValidacion(Ejecucion ejecucion)
        {
            // Deleting the file first proves that this run wrote the one read afterwards.
            string validated = Path.Combine(Ejecucion.DirectorioPrograma, "Validated.html");
            File.Delete(validated);
            ejecucion.Ejecuta();
            return File.ReadAllText(validated);
        }

        private static string Linea(string html, string texto)
        {
            // Single throws when no line or more than one line contains the text, so each label
            // must sit on exactly one line of the page.
            return html.Split('\n').Single(a => a.Contains(texto));
        }
    }
}
