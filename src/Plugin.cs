/*
 * This is the plugin entry point. On load it refuses to run next to the other-language copy of the
 * mod, binds all settings, loads native libraries, and starts the speech recogniser and the
 * Harmony patches. Each frame, Update moves words detected on the recogniser thread onto the main
 * thread and hands them to Red, then ticks Red, Aparicion and Pantalla in that order. Settings
 * live in static config entries that the other classes read directly. Mode and MinConfidence are
 * copied into the recogniser once, at start-up.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PalabraProhibida
{
    [BepInPlugin(Guid, Nombre, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id, so all patches are
        /// grouped under it.
        /// </summary>
        public const string Guid = "braneza.forbiddenwords";
        public const string Nombre = "ForbiddenWords";
        public const string Version = "1.0.0";

        /// <summary>Marca compartida en el dominio para no cargar a la vez las dos versiones del mod.</summary>
        private const string MarcaActivo = "braneza.forbiddenwords.activo";

        /// <summary>
        /// Fixed to true, so T returns the English text and the recogniser looks for an English
        /// model.
        /// </summary>
        internal static readonly bool Ingles = true;

        /// <summary>
        /// Set first thing in Awake, because the other classes log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// These are static so the network, recognition and display code can read settings without
        /// a plugin reference; they stay null if Awake stops at the duplicate check.
        /// </summary>
        internal static ConfigEntry<string> PalabrasPersonalizadas;
        internal static ConfigEntry<int> PalabrasIniciales;
        internal static ConfigEntry<int> PalabrasPorNivel;
        internal static ConfigEntry<int> MaximoPalabras;
        internal static ConfigEntry<float> SegundosLista;
        internal static ConfigEntry<Modo> ModoReconocimiento;
        internal static ConfigEntry<float> ConfianzaMinima;
        internal static ConfigEntry<float> DuracionEnemigo;
        internal static ConfigEntry<float> EsperaEntreApariciones;
        internal static ConfigEntry<int> MaximoALaVez;
        internal static ConfigEntry<bool> PermitirGrupos;
        internal static ConfigEntry<bool> RegistroDetallado;

        private void Awake()
        {
            Log = Logger;

            // The marker lives on the AppDomain, which both language copies share. Whichever copy
            // loads first claims it with its own name, and a later copy finds it here.
            string otro = AppDomain.CurrentDomain.GetData(MarcaActivo) as string;
            if (otro != null)
            {
                Log.LogWarning(T(otro + " is also installed. ForbiddenWords and PalabrasProhibidas are the same mod in two languages: keep only one. ForbiddenWords stays off.",
                                 otro + " también está instalado. ForbiddenWords y PalabrasProhibidas son el mismo mod en dos idiomas: deja solo uno. ForbiddenWords queda apagado."));
                // Disabling the component stops Update, so this copy never polls the recogniser or
                // the network. Returning here also skips every Bind below.
                enabled = false;
                return;
            }
            AppDomain.CurrentDomain.SetData(MarcaActivo, Nombre);

            // Red.Sortear reads this on every draw, so edits take effect from the next level.
            PalabrasPersonalizadas = Config.Bind("Words", "CustomList", "",
                T("Your own word list, comma separated (e.g. cat, dog, house). Empty = use the built-in list. One word per entry, lower case, and it must exist in the voice model's vocabulary (unknown words are skipped). Host only.",
                  "Tu propia lista de palabras, separadas por comas (p. ej. gato, perro, casa). Vacío = lista de fábrica. Una palabra por entrada, en minúsculas, y tiene que existir en el vocabulario del modelo de voz (las desconocidas se saltan). Solo anfitrión."));
            // These three set the word count in Red.Sortear: starting + perLevel × levels
            // completed, clamped to 1..MaxWords. For example, 2 + 1×3 = 5 words once three levels
            // are done.
            PalabrasIniciales = Config.Bind("Words", "StartingWords", 2,
                new ConfigDescription(T("Forbidden words on the first level. Host only.",
                                        "Palabras prohibidas en el primer nivel. Solo anfitrión."),
                                      new AcceptableValueRange<int>(1, 30)));
            PalabrasPorNivel = Config.Bind("Words", "WordsPerLevel", 1,
                new ConfigDescription(T("Extra forbidden words for each level completed. Host only.",
                                        "Palabras prohibidas de más por cada nivel superado. Solo anfitrión."),
                                      new AcceptableValueRange<int>(0, 10)));
            MaximoPalabras = Config.Bind("Words", "MaxWords", 8,
                new ConfigDescription(T("Most forbidden words at once. Host only.",
                                        "Máximo de palabras prohibidas a la vez. Solo anfitrión."),
                                      new AcceptableValueRange<int>(1, 30)));
            SegundosLista = Config.Bind("Words", "ListSeconds", 8f,
                new ConfigDescription(T("How long the forbidden words stay on screen when a level starts.",
                                        "Segundos que se muestran las palabras prohibidas al empezar un nivel."),
                                      new AcceptableValueRange<float>(2f, 30f)));
            // Mode and MinConfidence are copied by Reconocedor.Iniciar only once, so changing them
            // takes a restart. In Sensitive mode a lower confidence is raised to 0.9 there.
            ModoReconocimiento = Config.Bind("Recognition", "Mode", Modo.Strict,
                T("Strict: free dictation, the word must be heard whole and clear (almost no false triggers, misses a few). Sensitive: the recogniser can only hear the forbidden words (misses almost none, but similar or half-said words trigger it).",
                  "Strict: dictado libre, la palabra tiene que oírse entera y clara (casi nunca salta por error, se le escapa alguna). Sensitive: el reconocedor solo puede oír las palabras prohibidas (casi no se le escapa ninguna, pero saltan palabras parecidas o a medio decir)."));
            ConfianzaMinima = Config.Bind("Recognition", "MinConfidence", 0.5f,
                new ConfigDescription(T("How sure (0 to 1) the recogniser must be. Raise it if words trigger that you did not say; lower it if real words are missed. Never below 0.9 in Sensitive mode.",
                                        "Seguridad (de 0 a 1) que debe tener el reconocedor. Súbela si saltan palabras que no dijiste; bájala si se le escapan las de verdad. Nunca menos de 0.9 en modo Sensitive."),
                                      new AcceptableValueRange<float>(0f, 1f)));
            DuracionEnemigo = Config.Bind("Enemy", "Seconds", 60f,
                new ConfigDescription(T("How long a summoned enemy stays before it vanishes. 0 = it stays for good. Host only.",
                                        "Segundos que se queda un enemigo invocado antes de desaparecer. 0 = se queda para siempre. Solo anfitrión."),
                                      new AcceptableValueRange<float>(0f, 600f)));
            EsperaEntreApariciones = Config.Bind("Enemy", "Cooldown", 0f,
                new ConfigDescription(T("Minimum seconds between two summons. 0 = no cooldown. Host only.",
                                        "Segundos mínimos entre dos invocaciones. 0 = sin espera. Solo anfitrión."),
                                      new AcceptableValueRange<float>(0f, 300f)));
            MaximoALaVez = Config.Bind("Enemy", "MaxAtOnce", 0,
                new ConfigDescription(T("Most summoned enemies alive at once. 0 = no limit. Host only.",
                                        "Máximo de enemigos invocados vivos a la vez. 0 = sin límite. Solo anfitrión."),
                                      new AcceptableValueRange<int>(0, 50)));
            PermitirGrupos = Config.Bind("Enemy", "AllowGroups", false,
                T("Also summon enemies that come in groups (several at once). They may misbehave when created mid-level. Host only.",
                  "Invocar también enemigos que vienen en grupo (varios a la vez). Pueden fallar al crearse a mitad de nivel. Solo anfitrión."));
            // Read on every completed phrase on the recogniser thread, so it can be toggled while
            // playing.
            RegistroDetallado = Config.Bind("Debug", "VerboseLog", false,
                T("Writes every phrase the recogniser hears from YOUR microphone to the BepInEx log, with confidence values. Only for troubleshooting.",
                  "Escribe en el log de BepInEx cada frase que el reconocedor oye de TU micrófono, con su confianza. Solo para buscar fallos."));

            // The plugin's own folder is searched for the native libraries and for the voice
            // model.
            string carpeta = Path.GetDirectoryName(Info.Location);
            // If native loading fails, neither the recogniser thread nor the Harmony patches
            // start, but Update keeps ticking the network and display code.
            if (!CargaNativa.Cargar(carpeta))
            {
                return;
            }
            // Only starts the background thread; the model loads on that thread afterwards, so
            // Reconocedor.Conoce answers true until it is ready.
            Reconocedor.Iniciar(carpeta, Ingles, ModoReconocimiento.Value, ConfianzaMinima.Value);
            new Harmony(Guid).PatchAll();
            Log.LogInfo(Nombre + " " + Version + " cargado. Idioma: " + (Ingles ? "inglés" : "español"));
        }

        /// <summary>
        /// Both strings are always built by the caller; only the one matching Ingles is returned.
        /// </summary>
        private static string T(string ingles, string espanol)
        {
            return Ingles ? ingles : espanol;
        }

        private void Update()
        {
            // Detections are produced on the recogniser thread. Dequeuing here hands each one to
            // the Unity and Photon code on the main thread.
            while (Reconocedor.Detecciones.TryDequeue(out Deteccion deteccion))
            {
                Log.LogInfo("Palabra prohibida detectada: \"" + deteccion.Palabra + "\" (" + deteccion.Origen + ")");
                Red.DeteccionLocal(deteccion.Palabra);
            }
            // Red.Tick throttles itself to twice a second, so calling it every frame stays cheap.
            Red.Tick();
            Aparicion.Tick();
            Pantalla.Tick();
        }

        private void OnDestroy()
        {
            // Only signals the background thread to stop; the recogniser and model are disposed on
            // that thread when its loop exits.
            Reconocedor.Detener();
        }
    }
}
