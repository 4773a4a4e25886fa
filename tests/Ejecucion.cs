namespace ConfigDocScan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Ejecuta ConfigDocScan.exe como lo hace un usuario: con su propio directorio temporal (TMPDIR),
    /// su propio registro de Mono (MONO_REGISTRY_PATH), su propio directorio actual y una línea en la entrada.
    /// </summary>
    public class Ejecucion
    {
        public static readonly string DirectorioPrograma = AppDomain.CurrentDomain.BaseDirectory;

        public string Directorio { get; } = Path.Combine(Path.GetTempPath(), "ConfigDocScanTests", Guid.NewGuid().ToString("N"));

        public string Temporal
        {
            get
            {
                return Path.Combine(Directorio, "tmp");
            }
        }

        public string Registro
        {
            get
            {
                return Path.Combine(Directorio, "registro");
            }
        }

        public string Actual
        {
            get
            {
                return Path.Combine(Directorio, "actual");
            }
        }

        public Ejecucion()
        {
            Directory.CreateDirectory(Temporal);
            Directory.CreateDirectory(Actual);
        }

        /// <summary>
        /// Ruta del archivo values.xml de una clave de HKEY_LOCAL_MACHINE en el registro de Mono de esta ejecución.
        /// </summary>
        public string ValoresClave(string clave)
        {
            return Path.Combine(Registro, "LocalMachine", clave.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        /// <summary>
        /// Crea la clave con los valores dados, en el formato de Mono: &lt;value name="..." type="int"&gt;1&lt;/value&gt;.
        /// </summary>
        public void CreaClave(string clave, string valores = "")
        {
            string archivo = ValoresClave(clave);
            Directory.CreateDirectory(Path.GetDirectoryName(archivo));
            File.WriteAllText(archivo, "<values>" + valores + "</values>");
        }

        /// <summary>
        /// Ejecuta el programa con los argumentos dados y devuelve lo que imprimió.
        /// </summary>
        public string Ejecuta(params string[] args)
        {
            var startInfo = new ProcessStartInfo(Path.Combine(DirectorioPrograma, "ConfigDocScan.exe"), string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Actual,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            startInfo.EnvironmentVariables["TMPDIR"] = Temporal;
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registro;

            using (Process proceso = Process.Start(startInfo))
            {
                proceso.StandardInput.WriteLine();
                proceso.StandardInput.Close();
                string salida = proceso.StandardOutput.ReadToEnd();
                proceso.WaitForExit();
                return salida;
            }
        }
    }
}
