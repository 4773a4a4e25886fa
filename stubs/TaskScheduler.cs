// Sustituto (stub) del Programador de tareas de Windows, para ejecutar ConfigDocScan fuera de Windows.
// No es el paquete TaskScheduler: solo tiene los miembros que llama Program.cs. Cada tarea registrada
// se guarda como un archivo con su definición en la carpeta Tasks bajo Path.GetTempPath().
namespace Microsoft.Win32.TaskScheduler
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Tipo de inicio de sesión del principal de una tarea.
    /// </summary>
    public enum TaskLogonType
    {
        Group = 4
    }

    /// <summary>
    /// Cambio de estado de la sesión que dispara una tarea.
    /// </summary>
    public enum TaskSessionStateChangeType
    {
        ConsoleConnect = 1
    }

    /// <summary>
    /// Servicio de tareas: sus tareas viven en la carpeta Tasks del directorio temporal.
    /// </summary>
    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder(Path.Combine(Path.GetTempPath(), "Tasks"));

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Carpeta de tareas: un archivo por tarea, con el nombre de la tarea.
    /// </summary>
    public class TaskFolder
    {
        private readonly string directorio;

        public TaskFolder(string directorio)
        {
            this.directorio = directorio;
        }

        public TaskCollection Tasks
        {
            get
            {
                return GetTasks();
            }
        }

        public TaskCollection GetTasks()
        {
            string[] archivos = Directory.Exists(directorio) ? Directory.GetFiles(directorio) : new string[0];
            return new TaskCollection(archivos.Select(a => new Task(a)).ToList());
        }

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(directorio);
            string archivo = Path.Combine(directorio, path);
            File.WriteAllLines(archivo, definition.Lineas());
            return new Task(archivo);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            string archivo = Path.Combine(directorio, name);

            if (exceptionOnNotExists && !File.Exists(archivo))
            {
                throw new FileNotFoundException("La tarea no existe.", name);
            }

            File.Delete(archivo);
        }
    }

    /// <summary>
    /// Tareas de una carpeta.
    /// </summary>
    public class TaskCollection : IEnumerable<Task>
    {
        private readonly List<Task> tareas;

        public TaskCollection(List<Task> tareas)
        {
            this.tareas = tareas;
        }

        public bool Exists(string taskName)
        {
            return tareas.Any(a => a.Name == taskName);
        }

        public IEnumerator<Task> GetEnumerator()
        {
            return tareas.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Tarea registrada, leída de su archivo.
    /// </summary>
    public class Task
    {
        private readonly string archivo;

        public Task(string archivo)
        {
            this.archivo = archivo;
        }

        public string Name
        {
            get
            {
                return Path.GetFileName(archivo);
            }
        }

        /// <summary>
        /// Ejecuta ahora las acciones de la tarea, cada programa en su directorio de trabajo.
        /// </summary>
        public void Run()
        {
            foreach (string linea in File.ReadAllLines(archivo).Where(a => a.StartsWith("Exec\t")))
            {
                string[] campos = linea.Split('\t');
                Process.Start(new ProcessStartInfo(campos[1], campos[2]) { WorkingDirectory = campos[3], UseShellExecute = false });
            }
        }
    }

    /// <summary>
    /// Definición de una tarea: principal, configuración, disparadores y acciones.
    /// </summary>
    public class TaskDefinition
    {
        public TaskPrincipal Principal { get; } = new TaskPrincipal();

        public TaskSettings Settings { get; } = new TaskSettings();

        public List<Trigger> Triggers { get; } = new List<Trigger>();

        public List<ExecAction> Actions { get; } = new List<ExecAction>();

        /// <summary>
        /// La definición como líneas de texto separadas por tabuladores, tal como se guarda.
        /// </summary>
        internal IEnumerable<string> Lineas()
        {
            yield return string.Join("\t", "Principal", Principal.GroupId, Principal.LogonType);
            yield return string.Join("\t", "Settings", Settings.DisallowStartIfOnBatteries, Settings.StopIfGoingOnBatteries);

            foreach (Trigger trigger in Triggers)
            {
                yield return trigger.ToString();
            }

            foreach (ExecAction action in Actions)
            {
                yield return string.Join("\t", "Exec", action.Path, action.Arguments, action.WorkingDirectory);
            }
        }
    }

    public class TaskPrincipal
    {
        public string GroupId { get; set; }

        public TaskLogonType LogonType { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;

        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    /// <summary>
    /// Disparador de una tarea.
    /// </summary>
    public abstract class Trigger
    {
        public string Id { get; set; }

        public TimeSpan Delay { get; set; }

        public bool Enabled { get; set; } = true;

        public override string ToString()
        {
            return string.Join("\t", "Trigger", GetType().Name, Id, Delay, Enabled);
        }
    }

    public class LogonTrigger : Trigger
    {
    }

    public class SessionStateChangeTrigger : Trigger
    {
        public TaskSessionStateChangeType StateChange { get; set; }

        public override string ToString()
        {
            return base.ToString() + "\t" + StateChange;
        }
    }

    /// <summary>
    /// Acción que ejecuta un programa con sus argumentos en su directorio de trabajo.
    /// </summary>
    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }
    }
}
