// Stand-in for BepInEx, the plug-in loader that starts the plugin inside the game: its plugin
// attribute and base class, the log and the settings file (BepInEx/config/<guid>.cfg).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays the raw string here; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the loader sets it (defaults to the working folder).</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
        public static string CachePath => Path.Combine(GameRootPath, "BepInEx", "cache");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>Where the next plugin created believes its DLL stands; null = its assembly's own file.</summary>
        public static string UbicacionSiguiente;

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin datos = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = UbicacionSiguiente ?? GetType().Assembly.Location };
            Logger = new ManualLogSource(datos.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, datos.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line written, for whoever wants to read the log besides the console.</summary>
        public static event Action<string> AlEscribir;

        public string SourceName { get; }
        public ManualLogSource(string nombre) { SourceName = nombre; }

        public void LogInfo(object texto) => Escribir("Info", texto);
        public void LogWarning(object texto) => Escribir("Warning", texto);
        public void LogError(object texto) => Escribir("Error", texto);

        private void Escribir(string nivel, object texto)
        {
            string linea = $"[{nivel,-7}:{SourceName}] {texto}";
            Console.WriteLine(linea);
            AlEscribir?.Invoke(linea);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Limitar(object valor);
        internal abstract string Describir();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// No check on the bounds here; BepInEx throws an ArgumentException unless the minimum is
        /// below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        internal override object Limitar(object valor) =>
            MaxValue.CompareTo(valor) < 0 ? MaxValue : MinValue.CompareTo(valor) > 0 ? MinValue : valor;
        internal override string Describir() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Seccion, Clave;
        internal ConfigDescription Descripcion;
        internal object Defecto;
        internal abstract string Texto { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T valor;
        /// <summary>
        /// Setting Value here only clamps and stores it: no SettingChanged event is raised and the
        /// file is not rewritten, whereas BepInEx raises that event and, by default, saves the file
        /// on every set.
        /// </summary>
        public T Value
        {
            get => valor;
            set => valor = Descripcion.AcceptableValues == null ? value : (T)Descripcion.AcceptableValues.Limitar(value);
        }
        internal override string Texto => Convert.ToString(valor, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The settings file as users edit it: "[Section]" then "Key = value", "#" comments. Bind reads
    /// a value that is there and writes every bound entry back, so a missing one shows up with its default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string ruta;
        private readonly Dictionary<string, string> leidos = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entradas = new List<ConfigEntryBase>();

        public ConfigFile(string ruta)
        {
            this.ruta = ruta;
            if (!File.Exists(ruta)) return;
            string seccion = "";
            foreach (string crudo in File.ReadAllLines(ruta))
            {
                string linea = crudo.Trim();
                int igual = linea.IndexOf('=');
                if (linea.StartsWith("[") && linea.EndsWith("]")) seccion = linea.Substring(1, linea.Length - 2).Trim();
                else if (!linea.StartsWith("#") && igual > 0)
                    leidos[seccion + "\n" + linea.Substring(0, igual).Trim()] = linea.Substring(igual + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key again adds a second entry, so the file gets that key
        /// twice; BepInEx hands back the entry already bound for that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entrada = new ConfigEntry<T> { Seccion = section, Clave = key, Descripcion = configDescription, Defecto = defaultValue };
            entrada.Value = defaultValue;
            if (leidos.TryGetValue(section + "\n" + key, out string texto))
            {
                try
                {
                    entrada.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), texto, true)
                                                     : (T)Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            entradas.Add(entrada);
            Guardar();
            return entrada;
        }

        private void Guardar()
        {
            var texto = new StringBuilder();
            var secciones = new List<string>();
            foreach (ConfigEntryBase e in entradas) if (!secciones.Contains(e.Seccion)) secciones.Add(e.Seccion);
            foreach (string seccion in secciones)
            {
                texto.Append('[').Append(seccion).Append("]\n");
                foreach (ConfigEntryBase e in entradas)
                {
                    if (e.Seccion != seccion) continue;
                    texto.Append("\n## ").Append(e.Descripcion.Description).Append('\n');
                    texto.Append("# Default value: ").Append(Convert.ToString(e.Defecto, CultureInfo.InvariantCulture)).Append('\n');
                    if (e.Descripcion.AcceptableValues != null) texto.Append(e.Descripcion.AcceptableValues.Describir()).Append('\n');
                    texto.Append(e.Clave).Append(" = ").Append(e.Texto).Append('\n');
                }
                texto.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, texto.ToString());
        }
    }
}
