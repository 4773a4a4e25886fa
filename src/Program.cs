/*
 * Console setup tool for DocScanHub that applies or undoes a machine-wide configuration. With no
 * arguments it only builds and opens the validation report. With four positional arguments it
 * validates them and then runs a fixed sequence: scheduled task, Start Menu shortcut, netsh URL
 * reservations, and file permissions. That sequence ends either by closing running DocScanHub
 * processes or by building the report. Errors reaching Main or EjecutaProceso are written through
 * Log.Error and shown on the console. Most steps write to HKLM, the all-users Start Menu, the Task
 * Scheduler root folder or HTTP.sys, so they expect an elevated process.
 */
namespace ConfigDocScan
{
    using Microsoft.Win32;
    using Microsoft.Win32.TaskScheduler;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;

    internal class Program
    {
        /// <summary>
        /// Parsed case-insensitively from the first argument, so "configurar" also matches; Enum
        /// parsing also accepts the numeric strings "0" and "1".
        /// </summary>
        private enum Comando
        {
            Configurar = 0,
            QuitarConfiguracion = 1
        }

        /// <summary>
        /// Positions in the four-element args array: command, executable path, shortcut name, icon
        /// path.
        /// </summary>
        public static sbyte INDEX_COMANDO = 0;

        public static sbyte INDEX_RUTAEXEDOCSCAN = 1;

        public static sbyte INDEX_NOMBREACCESODIRECTO = 2;

        public static sbyte INDEX_RUTAICONO = 3;

        /// <summary>
        /// On a 32-bit system the variable is undefined and is left unexpanded, so the literal text
        /// names no existing directory and the result is false.
        /// </summary>
        private static bool Is64BitSystem
        {
            get
            {
                return Directory.Exists(Environment.ExpandEnvironmentVariables("%PROGRAMFILES(X86)%"));
            }
        }

        /// <summary>
        /// Argument count picks the mode: zero runs only the report, four runs the configuration,
        /// and any other count prints usage and waits for a key.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                if (args.Length == 0)
                {
                    /*
                     * Valida la instalación de Framework Zip Dotnet
                     */
                    LoadResume();

                    Console.WriteLine("ejecutando Validación de Instalación...");
                    Console.WriteLine("Presione cualquier tecla para salir...");
                    Console.ReadKey();
                    return;
                }

                if (args.Length != 4)
                {
                    Console.WriteLine("Importante: Debe ejecutar esta aplicación como administrador y por linea de comandos (cmd).");
                    Console.WriteLine();
                    Console.WriteLine("Modo de Ejecución:");
                    Console.WriteLine("{0}.exe \"{1}\" \"{2}\" \"{3}\" \"{4}\"", Application.ProductName, "Comando (Configurar, QuitarConfiguracion)", "Ruta completa ejecutable docScan", "Nombre acceso directo", "Ruta icono");
                    Console.WriteLine();
                    Console.WriteLine();
                    Console.WriteLine("Presione cualquier tecla para salir...");
                    Console.ReadKey();
                    return;
                }

                // Exceptions escaping EjecutaProceso are already caught there, so the catch below
                // mainly covers the report and usage paths.
                EjecutaProceso(args);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                Console.WriteLine("Error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Validation runs first, and nothing is changed unless every check passes. The task name
        /// is fixed, so configuring and removing always address the same task.
        /// </summary>
        private static void EjecutaProceso(string[] args)
        {
            try
            {
                if (!ValidacionesCorrectas(args))
                {
                    return;
                }

                Comando comando = (Comando)Enum.Parse(typeof(Comando), args[INDEX_COMANDO], true);
                string rutaExeDocScan = args[INDEX_RUTAEXEDOCSCAN];
                string nombreAccesoDirecto = args[INDEX_NOMBREACCESODIRECTO];
                string nombreTarea = "DocScanStart";
                string rutaIcono = args[INDEX_RUTAICONO];
                RealizaConfiguracion(comando, rutaExeDocScan, nombreAccesoDirecto, nombreTarea, rutaIcono);

                Console.WriteLine("Proceso de configuración: [{0}] realizado correctamente...", Enum.GetName(typeof(Comando), comando));
                // The console stays open three seconds after success and five after an error
                // before the process ends.
                Thread.Sleep(3000);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                Console.WriteLine("Error: {0}", ex.Message);
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Every check is guarded by isValid, so only the first failing check prints a message. The
        /// executable and shortcut checks apply only to Configurar, while the icon checks apply to
        /// both commands. The icon is optional: an empty value skips both icon checks. Extension
        /// comparisons ignore case, so "C:\app\Hub.EXE" passes the .exe check.
        /// </summary>
        private static bool ValidacionesCorrectas(string[] args)
        {
            bool isValid = true;
            Comando comando = Comando.Configurar;

            // TryParse both rejects unknown commands and sets comando, which decides whether the
            // Configurar-only checks below run.
            if (isValid && !string.IsNullOrEmpty(args[INDEX_COMANDO]) && !Enum.TryParse(args[INDEX_COMANDO], true, out comando))
            {
                Console.WriteLine("El primer parametro [Comando] debe tener uno de los siguientes valores: Configurar o QuitarConfiguracion.");
                isValid = false;
            }

            if (isValid && comando == Comando.Configurar)
            {
                if (isValid && string.IsNullOrEmpty(args[INDEX_RUTAEXEDOCSCAN]))
                {
                    Console.WriteLine("El segundo parametro [rutaExeDocScan] no debe estar vacio.");
                    isValid = false;
                }

                if (isValid && !File.Exists(args[INDEX_RUTAEXEDOCSCAN]))
                {
                    Console.WriteLine("Parametro: [rutaExeDocScan], El archivo [{0}] no existe.", args[INDEX_RUTAEXEDOCSCAN]);
                    isValid = false;
                }

                if (isValid && !string.Equals(Path.GetExtension(args[INDEX_RUTAEXEDOCSCAN]), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Parametro: [rutaExeDocScan], El archivo [{0}] debe ser un ejecutable (.exe)", args[INDEX_RUTAEXEDOCSCAN]);
                    isValid = false;
                }

                if (isValid && string.IsNullOrEmpty(args[INDEX_NOMBREACCESODIRECTO]))
                {
                    Console.WriteLine("El tercer parametro [nombreAccesoDirecto] no debe estar vacio.");
                    isValid = false;
                }
            }

            // The existence check comes before the extension check, so a missing "icon.png"
            // reports that it does not exist, not that it is the wrong type.
            if (isValid && !string.IsNullOrEmpty(args[INDEX_RUTAICONO]) && !File.Exists(args[INDEX_RUTAICONO]))
            {
                Console.WriteLine("Parametro: [rutaIcono], El archivo [{0}] no existe.", args[INDEX_RUTAICONO]);
                isValid = false;
            }

            if (isValid && !string.IsNullOrEmpty(args[INDEX_RUTAICONO]) && !string.Equals(Path.GetExtension(args[INDEX_RUTAICONO]), ".ico", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Parametro: [rutaIcono], El archivo [{0}] debe ser un icono (.ico)", args[INDEX_RUTAICONO]);
                isValid = false;
            }

            // On failure the tool waits for a key so the messages stay visible before
            // EjecutaProceso returns.
            if (!isValid)
            {
                Console.WriteLine("Presione cualquier tecla para salir...");
                Console.ReadKey();
            }

            return isValid;
        }

        /// <summary>
        /// Steps run in a fixed order for both commands: task, shortcut, URL reservations, then
        /// permissions. The final step differs: removal closes running DocScanHub processes, and
        /// configuration builds the validation report.
        /// </summary>
        private static void RealizaConfiguracion(Comando comando, string rutaExeDocScan, string nombreAccesoDirecto, string nombreTarea, string rutaIcono)
        {
            /*
             * Tarea Programada.
             */
            TareaProgramadaLanzarDocScan(comando, rutaExeDocScan, nombreTarea);

            /*
             * Acceso directo.
             */
            string rutaAccesoDirecto = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", nombreAccesoDirecto);
            // The shortcut name is combined under the all-users Start Menu Programs folder, so it
            // is visible to every user.
            AccesoDirectoADocScan(comando, rutaAccesoDirecto, rutaIcono, rutaExeDocScan);

            /*
             * Permisos HttpListener
             */
            ConfiguraHTTPLISTENER(comando);

            /*
             * Permios de escritura en los archivos del directorio DocScan, salvo los ejecutables.
             */

            EstablecePermisosDirDocScan(comando, rutaExeDocScan);

            if (comando == Comando.QuitarConfiguracion)
            {
                //Antes de terminar hay que cerrar la aplicación.
                CierraAppDocScan();
            }
            else
            {
                // Hay que ejecutar la aplicación web de validación de instalación.
                LoadResume();
            }
        }

        /// <summary>
        /// Establece la tarea programada que levanta DocScan
        /// </summary>
        private static void TareaProgramadaLanzarDocScan(Comando comando, string rutaDocScan, string nombreTarea)
        {
            // One TaskService connection serves every task operation below and is disposed when
            // the switch finishes.
            using (TaskService ts = new TaskService())
            {
                switch (comando)
                {
                    case Comando.Configurar:
                        //1. Eliminar procesos de DocScanHub que ya están en ejecución.
                        matarDocScanHub();

                        // Removes any "DocScan" value from the machine-wide Run key, so startup is
                        // left to the scheduled task alone; opening it writable needs
                        // administrator rights.
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                        if (key.GetValue("DocScan") != null)
                        {
                            key.DeleteValue("DocScan");
                        }
                        key.Close();

                        {
                            // Crear tarea programada.
                            // Eliminar la tarea en caso de que exista.
                            if (ts.RootFolder.Tasks.Exists(nombreTarea))
                            {
                                // Any existing task with this name is deleted first, so the
                                // definition registered below replaces it completely.
                                ts.RootFolder.DeleteTask(nombreTarea, true);
                            }

                            // Nueva tarea programada.
                            var currentTask = ts.NewTask();
                            currentTask.Principal.GroupId = @"S-1-5-4";    //El grupo Interactivos (Usuarios)
                            // With a group logon type the task runs in the session of whichever
                            // member of that group logs on, not under a stored account.
                            currentTask.Principal.LogonType = TaskLogonType.Group;
                            currentTask.Settings.DisallowStartIfOnBatteries = false; //Permite iniciar funcionando con bateria.
                            currentTask.Settings.StopIfGoingOnBatteries = false; //Se mantiene en ejecución al pasar a bateria.

                            // Disparador al iniciar sesión o desbloquear la PC (Inicio de sesión).
                            LogonTrigger logonTrigger = new LogonTrigger();
                            logonTrigger.Id = "LogonTrigger";
                            // Both triggers wait 10 seconds after their event before starting the
                            // executable.
                            logonTrigger.Delay = new TimeSpan(0, 0, 10);
                            logonTrigger.Enabled = true;

                            // Disparador cuando un usuario se conecta a la consola
                            SessionStateChangeTrigger sessionStateChange = new SessionStateChangeTrigger();
                            sessionStateChange.Id = "ConsoleConnectTrigger";
                            // Fires when a session attaches to the physical console, for example
                            // on fast user switching or on returning from a remote session.
                            sessionStateChange.StateChange = TaskSessionStateChangeType.ConsoleConnect;
                            sessionStateChange.Delay = new TimeSpan(0, 0, 10);
                            sessionStateChange.Enabled = true;

                            // Disparador al iniciar la sesión en windows del usuario                            
                            currentTask.Triggers.Add(logonTrigger);
                            currentTask.Triggers.Add(sessionStateChange);
                            
                            var path = Path.GetDirectoryName(rutaDocScan);
                            // The executable's own folder is used as working directory, so
                            // relative paths inside DocScanHub resolve there.
                            currentTask.Actions.Add(new ExecAction(rutaDocScan, null, path));

                            ts.RootFolder.RegisterTaskDefinition(nombreTarea, currentTask);

                            //Crear el archivo cfg, para evitar que falle la aplicación
                            if (!File.Exists(Path.Combine(path, "DocScanHub.cfg")))
                            {
                                // File.Create returns an open stream, which is closed at once so
                                // the new empty file is not left locked.
                                File.Create(Path.Combine(path, "DocScanHub.cfg")).Close();
                            }

                            //Iniciar la tarea en el preciso momento en el que se ejecuta
                            if (ts.RootFolder.Tasks.Exists(nombreTarea))
                            {
                                Thread.Sleep(2000);
                                // After a two-second pause the registered task is started
                                // immediately rather than waiting for the next logon.
                                ts.RootFolder.GetTasks().Where(a => a.Name == nombreTarea).FirstOrDefault().Run();
                            }
                        }
                        break;
                    case Comando.QuitarConfiguracion:
                        //1.eliminar  tarea en caso de que exista.
                        if (ts.RootFolder.Tasks.Exists(nombreTarea))
                        {
                            // Removal only deletes the task; processes it already started are
                            // ended later by CierraAppDocScan.
                            ts.RootFolder.DeleteTask(nombreTarea, true);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Módifica los privilegios de cualquier aplicación en windows.
        /// </summary>
        /// <param name="rutaDocScan"></param>
        private static void registraCheckAdministradorWin7(string rutaDocScan)
        {
            // Writes a RUNASADMIN compatibility flag keyed by the full executable path under
            // AppCompatFlags\Layers. On 64-bit systems it opens the 64-bit view explicitly, so a
            // 32-bit process is not redirected to WOW6432Node. Nothing is written when the Layers
            // key cannot be opened.
            if (Is64BitSystem)
            {
                RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

                key = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true);

                if (key != null)
                {
                    key.SetValue(rutaDocScan, "RUNASADMIN");
                }
            }
            else
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers", true);

                if (key != null)
                {
                    key.SetValue(rutaDocScan, "RUNASADMIN");
                }
            }
        }

        #region PermisosHttpListener

        /// <summary>
        /// Reserves or releases the URL prefixes for ports 8098 (HTTP) and 8099 (HTTPS) in HTTP.sys
        /// through netsh. The "+" host is a strong wildcard that matches every host name. The
        /// reservation is granted to the localized name of the all-users group. netsh output is
        /// only printed, so a failed netsh command does not raise an exception here.
        /// </summary>
        private static void ConfiguraHTTPLISTENER(Comando comando)
        {
            string httpListenerHTTP = "http://+:8098/";
            string httpListenerHTTPS = "https://+:8099/";
            string grupoUsuarios = GrupoTodosLosUsuarios();

            string command = "netsh";
            string commandPermising = "http add urlacl url={0} user={1}";
            string commandRemove = "http delete urlacl url={0}";

            switch (comando)
            {
                case Comando.Configurar:
                    // HTTP 
                    Console.WriteLine("{0}", ExecProcess(command, string.Format(commandPermising, httpListenerHTTP, grupoUsuarios)));

                    // HTTPS 
                    Console.WriteLine("{0}", ExecProcess(command, string.Format(commandPermising, httpListenerHTTPS, grupoUsuarios)));
                    break;
                case Comando.QuitarConfiguracion:
                    // HTTP 
                    Console.WriteLine("{0}", ExecProcess(command, string.Format(commandRemove, httpListenerHTTP)));

                    // HTTPS 
                    Console.WriteLine("{0}", ExecProcess(command, string.Format(commandRemove, httpListenerHTTPS)));
                    break;
            }
        }

        /// <summary>
        /// Translates the well-known World SID to the account name of the current system language,
        /// so netsh receives a name it can resolve on non-English Windows. For example, "Everyone"
        /// becomes "EVERYONE".
        /// </summary>
        private static string GrupoTodosLosUsuarios()
        {
            SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount nTAccount = (NTAccount)sid.Translate(typeof(NTAccount));
            return nTAccount.Value.ToUpper();
        }
        #endregion

        #region Utilidades

        /// <summary>
        /// Cierra la apliación de DocScanHub.
        /// </summary>
        private static void CierraAppDocScan()
        {
            // For each process named DocScanHub (name without ".exe"), the tool asks its main
            // window to close, waits up to one second, and kills it if it is still running.
            Process[] processes = Process.GetProcessesByName("DocScanHub");
            foreach (Process process in processes)
            {
                process.CloseMainWindow();
                process.WaitForExit(1000);
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        //Elimina cualquier proceso en ejecución.
        private static void matarDocScanHub()
        {
            // Same close-then-kill sequence, run before the task is recreated, so no old instance
            // keeps running beside the one the task starts.
            Process[] processes = Process.GetProcessesByName("DocScanHub");
            foreach (Process process in processes)
            {
                process.CloseMainWindow();
                process.WaitForExit(1000);
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Carga los valores de las variables de sistema que habilitan el TLS.
        /// @f45: .NET, @clib2005: Cpp 2005, @clib2010: Cpp 2010, @tls: TLS, @flagsE: Edge, @flagsC: Chrome
        /// </summary>
        private static void LoadResume()
        {
            // Each check is tri-state and drives the report. true becomes "checked", false leaves
            // the box empty, and null (any exception while checking) hides the item. tls starts
            // true and can only be cleared by a value other than 1, so if no value is found it
            // stays true. requiredRestart becomes true only when this run writes a browser policy
            // value.
            bool? net45 = false;
            bool? cpp2005 = false;
            bool? cpp2010 = false;
            bool? tls = true;
            bool? flagsEdge = false;
            bool? flagsChrome = false;
            bool requiredRestart = false;

            // The 64-bit view keeps a 32-bit process from being redirected; the WOW6432Node paths
            // below address the 32-bit view explicitly.
            RegistryKey baseRegistryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            
            try
            {
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");

                if (keyRegKey != null)
                {
                    object releaseKey = keyRegKey.GetValue("Release");

                    // Release is read as an object and parsed through its text; only a value of at
                    // least 378389 sets net45, so a missing key or value leaves it false.
                    if (releaseKey != null && int.TryParse(releaseKey.ToString(), out int releaseInt) && releaseInt >= 378389)
                    {
                        net45 = true;
                    }
                }
            }
            catch
            {
                net45 = null;
            }

            try
            {
                // Detection relies on a fixed installer product key whose ProductName must contain
                // "++ 2005"; the same pattern is used for 2010 below.
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\1af2a8da7e60d0b429d7e6453b3d0182");

                if (keyRegKey != null)
                {
                    object productName = keyRegKey.GetValue("ProductName");

                    if (productName != null && productName.ToString().Contains("++ 2005"))
                    {
                        cpp2005 = true;
                    }
                }
            }
            catch
            {
                cpp2005 = null;
            }

            try
            {
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\1D5E3C0FEDA1E123187686FED06E995A");

                if (keyRegKey != null)
                {
                    object productName = keyRegKey.GetValue("ProductName");

                    if (productName != null && productName.ToString().Contains("++ 2010"))
                    {
                        cpp2010 = true;
                    }
                }
            }
            catch
            {
                cpp2010 = null;
            }

            // TLS .Net
            try
            {
                // Both DWORDs are set to 1 in the 32-bit and 64-bit framework keys before they are
                // read back. A key that cannot be opened for writing throws, which makes tls null.
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319", true);

                if (keyRegKey != null)
                {
                    keyRegKey.SetValue("SystemDefaultTlsVersions", 1, RegistryValueKind.DWord);
                    keyRegKey.SetValue("SchUseStrongCrypto", 1, RegistryValueKind.DWord);
                }

                keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", true);

                if (keyRegKey != null)
                {
                    keyRegKey.SetValue("SystemDefaultTlsVersions", 1, RegistryValueKind.DWord);
                    keyRegKey.SetValue("SchUseStrongCrypto", 1, RegistryValueKind.DWord);
                }

                keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319", true);

                if (keyRegKey != null)
                {
                    object systemDefaultTlsVersions = keyRegKey.GetValue("SystemDefaultTlsVersions");

                    if (systemDefaultTlsVersions != null)
                    {
                        // Nullable AND: with tls true and a value of 0, true & false gives false,
                        // and later values cannot set it back to true.
                        tls &= Convert.ToInt32(systemDefaultTlsVersions) == 1;
                    }

                    systemDefaultTlsVersions = keyRegKey.GetValue("SchUseStrongCrypto");

                    if (systemDefaultTlsVersions != null)
                    {
                        tls &= Convert.ToInt32(systemDefaultTlsVersions) == 1;
                    }
                }

                keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319", true);

                if (keyRegKey != null)
                {
                    object systemDefaultTlsVersions = keyRegKey.GetValue("SystemDefaultTlsVersions");

                    if (systemDefaultTlsVersions != null)
                    {
                        tls &= Convert.ToInt32(systemDefaultTlsVersions) == 1;
                    }

                    systemDefaultTlsVersions = keyRegKey.GetValue("SchUseStrongCrypto");

                    if (systemDefaultTlsVersions != null)
                    {
                        tls &= Convert.ToInt32(systemDefaultTlsVersions) == 1;
                    }
                }
            }
            catch
            {
                tls = null;
            }

            // Flags Edge
            try
            {
                // If the policy key exists and the value is missing, 1 is written and a restart is
                // flagged. An existing value other than 1 is left unchanged and the flag stays
                // false. If the key is absent, nothing is written.
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Edge", true);

                if (keyRegKey != null)
                {
                    object insecurePrivateNetworkRequestsAllowed = keyRegKey.GetValue("InsecurePrivateNetworkRequestsAllowed");

                    if (insecurePrivateNetworkRequestsAllowed != null)
                    {
                        if (Convert.ToInt32(insecurePrivateNetworkRequestsAllowed) == 1)
                        {
                            flagsEdge = true;
                        }
                    }
                    else
                    {
                        requiredRestart = true;
                        keyRegKey.SetValue("InsecurePrivateNetworkRequestsAllowed", 1, RegistryValueKind.DWord);
                        flagsEdge = true;
                    }
                }
            }
            catch
            {
                flagsEdge = null;
            }

            // Flags Chrome
            try
            {
                RegistryKey keyRegKey = baseRegistryKey.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome", true);

                if (keyRegKey != null)
                {
                    object insecurePrivateNetworkRequestsAllowed = keyRegKey.GetValue("InsecurePrivateNetworkRequestsAllowed");

                    if (insecurePrivateNetworkRequestsAllowed != null)
                    {
                        if (Convert.ToInt32(insecurePrivateNetworkRequestsAllowed) == 1)
                        {
                            flagsChrome = true;
                        }
                    }
                    else
                    {
                        requiredRestart = true;
                        keyRegKey.SetValue("InsecurePrivateNetworkRequestsAllowed", 1, RegistryValueKind.DWord);
                        flagsChrome = true;
                    }
                }
            }
            catch
            {
                flagsChrome = null;
            }

            // Carga el HTML
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // The HTML template is read as text from Validate.dll next to the executable; each
            // placeholder is replaced everywhere it occurs.
            string resourcePath = Path.Combine(baseDir, "Validate.dll");
            string allText = File.ReadAllText(resourcePath);

            allText = allText
                .Replace("@f45", net45 == true ? "checked" : (net45 == null ? "style='display:none'" : string.Empty))
                .Replace("@clib2005", cpp2005 == true ? "checked" : (cpp2005 == null ? "style='display:none'" : string.Empty))
                .Replace("@clib2010", cpp2010 == true ? "checked" : (cpp2010 == null ? "style='display:none'" : string.Empty))
                .Replace("@tls", tls == true ? "checked" : (tls == null ? "style='display:none'" : string.Empty))
                .Replace("@flagsE", flagsEdge == true ? "checked" : (flagsEdge == null ? "style='display:none'" : string.Empty))
                .Replace("@flagsC", flagsChrome == true ? "checked" : (flagsChrome == null ? "style='display:none'" : string.Empty))
                .Replace("@requiredRestart", requiredRestart ? string.Empty : "style='display:none'");

            // Validated.html is overwritten on every run and then passed to Process.Start to be
            // opened.
            File.WriteAllText(Path.Combine(baseDir, "Validated.html"), allText);
            Process.Start(Path.Combine(baseDir, "Validated.html"));
        }
        #endregion


        /// <summary>
        /// Runs a command hidden and returns its standard output. The output is read to the end
        /// before WaitForExit, so a full pipe buffer cannot block the child. Standard error is not
        /// captured and the exit code is not returned.
        /// </summary>
        private static string ExecProcess(string strCommand, string strCommandParameters)
        {
            Process cmd = new Process()
            {
                StartInfo =
                {
                    FileName = strCommand,
                    Arguments = strCommandParameters,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            cmd.Start();

            string output = cmd.StandardOutput.ReadToEnd();
            cmd.WaitForExit();
            cmd.Close();

            return output;
        }


        /// <summary>
        /// Crea un acceso directo en el menú inicio que permite acceder a DocScan.
        /// </summary>
        /// <param name="rutaAccesoDirecto"></param>
        /// <param name="rutaExeDocScan"></param>
        private static void AccesoDirectoADocScan(Comando comando, string rutaAccesoDirecto, string rutaIcono, string rutaExeDocScan)
        {
            // The Start Menu path is already absolute, so GetFullPath only normalizes it; the
            // shell COM object is created only when configuring.
            rutaAccesoDirecto = Path.GetFullPath(rutaAccesoDirecto);
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");

            switch (comando)
            {
                case Comando.Configurar:
                    // The COM object is late-bound through dynamic, so a misspelled member fails
                    // only at run time.
                    dynamic shell = Activator.CreateInstance(shellType);

                    if (!rutaAccesoDirecto.EndsWith(".lnk"))
                    {
                        rutaAccesoDirecto += ".lnk";
                    }

                    dynamic accesoDirecto = shell.CreateShortcut(rutaAccesoDirecto);
                    accesoDirecto.TargetPath = rutaExeDocScan;
                    accesoDirecto.WorkingDirectory = @"c:\Windows";
                    if (!string.IsNullOrEmpty(rutaIcono))
                    {
                        // The ",0" suffix selects the first icon in the file.
                        accesoDirecto.IconLocation = string.Format("{0},0", rutaIcono);
                    }

                    // The .lnk file is written only on Save; a new shortcut with the same name
                    // replaces the earlier one.
                    accesoDirecto.Save();
                    break;
                case Comando.QuitarConfiguracion:
                    if (!rutaAccesoDirecto.EndsWith(".lnk"))
                    {
                        rutaAccesoDirecto += ".lnk";
                    }

                    // Removal just deletes the .lnk when present; a missing shortcut is not an
                    // error.
                    if (File.Exists(rutaAccesoDirecto))
                    {
                        File.Delete(rutaAccesoDirecto);
                    }
                    break;
            }
        }

        /// <summary>
        /// Permissions are changed only when configuring, and removal leaves them as they are. The
        /// target is the parent of the executable's folder: for C:\Apps\DocScan\bin\DocScanHub.exe
        /// it is C:\Apps\DocScan.
        /// </summary>
        private static void EstablecePermisosDirDocScan(Comando comando, string rutaExeDocScan)
        {
            switch (comando)
            {
                case Comando.Configurar:
                    EstablecePermisosDirectorio(Path.GetDirectoryName(Path.GetDirectoryName(rutaExeDocScan)));
                    break;
            }
        }

        /// <summary>
        /// Establece los permisos del diretorio DocScan para que se pueda portar para los demas usuarios del sistema operativo.
        /// </summary>
        /// <param name="directorio">Directorio raiz de la aplicación.</param>
        private static void EstablecePermisosDirectorio(string directorio)
        {
            // Nothing happens when the directory does not exist.
            DirectoryInfo dInfo = new DirectoryInfo(directorio);

            if (dInfo.Exists)
            {
                var user = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                DirectorySecurity dSecurity = dInfo.GetAccessControl();
                // InheritOnly means the rule applies to child files and folders, not to the
                // directory itself; AddAccessRule merges it with the existing rules.
                dSecurity.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                dInfo.SetAccessControl(dSecurity);

                // Establecer los persimos de los archivos, salvo los ejecutables (.exe, .dll), que solo se leen y ejecutan.
                var files = dInfo.GetFiles("*.*", SearchOption.AllDirectories).Where(a => !new[] { ".exe", ".dll" }.Contains(a.Extension.ToLowerInvariant()));

                foreach (var file in files)
                {
                    var curFileSec = file.GetAccessControl();
                    curFileSec.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.Modify
                         | FileSystemRights.ReadData
                         | FileSystemRights.WriteData
                         | FileSystemRights.AppendData
                         | FileSystemRights.ReadExtendedAttributes
                         | FileSystemRights.WriteExtendedAttributes
                         | FileSystemRights.ExecuteFile
                         | FileSystemRights.ReadAttributes
                         | FileSystemRights.WriteAttributes
                         | FileSystemRights.Delete
                         | FileSystemRights.ReadPermissions
                         | FileSystemRights.Synchronize, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    // Each matching file gets an explicit rule. Files created later receive only
                    // the inherited read-and-execute rule.
                    file.SetAccessControl(curFileSec);
                }
            }
        }
    }
}
