/*
 * Runs offline speech recognition with Vosk on a background thread. Audio chunks arrive through
 * Alimentar into a bounded queue and the word list arrives through CambiarPalabras; both wake the
 * thread through one event. The thread checks each recognised word against the active set,
 * applying a confidence floor and a two-second gap. Each accepted word becomes a Deteccion in a
 * queue that Plugin.Update drains on the main thread. The model is found, or unzipped, on the
 * thread at start-up and exposed through Conoce once loaded. Iniciar starts the thread and Detener
 * ends its loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Vosk;

namespace PalabraProhibida
{
    /// <summary>
    /// Reconocimiento de voz sin conexión (Vosk) en un hilo aparte. Recibe el audio del micrófono,
    /// busca las palabras prohibidas de la ronda y deja las detecciones en una cola para el hilo principal.
    /// </summary>
    internal static class Reconocedor
    {
        /// <summary>
        /// When this many chunks are waiting, Alimentar drops new ones, so a stalled recogniser
        /// cannot grow the queue without limit.
        /// </summary>
        private const int MaximoEnCola = 200;
        /// <summary>
        /// Minimum time between two queued detections; hits inside this gap are discarded.
        /// </summary>
        private const double SegundosEntreDetecciones = 2d;
        private const float ConfianzaMinimaSensible = 0.9f;

        /// <summary>
        /// Pulls confidence/word pairs out of Vosk's JSON without a JSON parser. Each match needs
        /// conf to come before word inside the same object, because the text between them may not
        /// cross a closing brace.
        /// </summary>
        private static readonly Regex PalabraJson = new Regex("\"conf\"\\s*:\\s*([0-9.eE+-]+)[^}]*?\"word\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Filled by Alimentar on the calling thread and drained only by Bucle.
        /// </summary>
        private static readonly ConcurrentQueue<Trozo> cola = new ConcurrentQueue<Trozo>();
        /// <summary>
        /// Wakes Bucle for new audio, a new word list or a stop request.
        /// </summary>
        private static readonly AutoResetEvent hayAudio = new AutoResetEvent(false);
        /// <summary>
        /// oidas and activas are touched only on the recogniser thread (Leer, Validar, Gramatica,
        /// Comprobar, Describir), so they need no locking.
        /// </summary>
        private static readonly List<Oida> oidas = new List<Oida>();
        private static readonly HashSet<string> activas = new HashSet<string>();

        /// <summary>
        /// Written by the recogniser thread and read by Plugin.Update on the main thread.
        /// </summary>
        internal static readonly ConcurrentQueue<Deteccion> Detecciones = new ConcurrentQueue<Deteccion>();

        private static Thread hilo;
        private static volatile bool salir;
        private static string carpeta = "";
        private static bool ingles;
        /// <summary>
        /// Null until the model has loaded and again after the thread ends. Conoce reads it from
        /// other threads, hence volatile.
        /// </summary>
        private static volatile Model modeloCargado;
        /// <summary>
        /// CambiarPalabras swaps in a new array rather than editing this one, and Bucle notices the
        /// change by comparing references.
        /// </summary>
        private static volatile string[] pedidas = Array.Empty<string>();
        private static Modo modo;
        private static float confianzaMinima;
        /// <summary>
        /// Stopwatch timestamp of the last queued detection; 0 means none yet.
        /// </summary>
        private static long ultimaDeteccion;

        private struct Oida
        {
            public string Palabra;
            public float Confianza;
        }

        /// <summary>
        /// One chunk of 16-bit samples plus the rate they were recorded at.
        /// </summary>
        private struct Trozo
        {
            public short[] Muestras;
            public int Frecuencia;
        }

        internal static void Iniciar(string carpetaPlugin, bool enIngles, Modo modoElegido, float confianza)
        {
            carpeta = carpetaPlugin;
            ingles = enIngles;
            modo = modoElegido;
            // For example, a setting of 0.5 becomes 0.9 in Sensitive mode, while 0.95 stays 0.95.
            // Strict mode uses the setting as is.
            confianzaMinima = modo == Modo.Sensitive ? Math.Max(confianza, ConfianzaMinimaSensible) : confianza;
            // Being a background thread, it does not keep the process alive on exit.
            hilo = new Thread(Bucle) { IsBackground = true, Name = "ForbiddenWords-Vosk" };
            hilo.Start();
        }

        /// <summary>
        /// Red.Tick calls this on every check. An identical list keeps the old array, so Bucle
        /// neither revalidates the words nor rebuilds a Sensitive recogniser.
        /// </summary>
        internal static void CambiarPalabras(string[] palabras)
        {
            string[] actuales = pedidas;
            if (actuales.Length == palabras.Length)
            {
                bool iguales = true;
                for (int i = 0; i < palabras.Length && iguales; i++)
                {
                    iguales = actuales[i] == palabras[i];
                }
                if (iguales)
                {
                    return;
                }
            }
            pedidas = palabras;
            hayAudio.Set();
        }

        /// <summary>true si el modelo conoce la palabra (o si aún no se ha cargado).</summary>
        internal static bool Conoce(string palabra)
        {
            // Read once into a local so the null check and FindWord use the same model. Answering
            // true while no model is loaded keeps Red.Sortear from discarding every word early;
            // Validar reports unknown words later.
            Model modelo = modeloCargado;
            return modelo == null || (palabra.Length > 0 && palabra.IndexOf(' ') < 0 && modelo.FindWord(palabra) >= 0);
        }

        internal static void Detener()
        {
            salir = true;
            hayAudio.Set();
        }

        /// <summary>
        /// Takes one chunk of microphone audio. When 200 chunks are already waiting, the new one is
        /// dropped instead of queued.
        /// </summary>
        internal static void Alimentar(short[] muestras, int frecuencia)
        {
            if (cola.Count >= MaximoEnCola)
            {
                return;
            }
            cola.Enqueue(new Trozo { Muestras = muestras, Frecuencia = frecuencia });
            hayAudio.Set();
        }

        /// <summary>
        /// Thread body. It finds and loads the model, then on each wake (or every 500 ms) re-reads
        /// the word list and feeds all queued audio to the recogniser.
        /// </summary>
        private static void Bucle()
        {
            Model modelo = null;
            VoskRecognizer reconocedor = null;
            int frecuencia = 0;
            try
            {
                string ruta = BuscarModelo();
                if (ruta == null)
                {
                    Plugin.Log.LogError("No encuentro el modelo de Vosk de " + NombreIdioma() + " dentro de " + carpeta);
                    return;
                }
                Vosk.Vosk.SetLogLevel(-1);
                Stopwatch reloj = Stopwatch.StartNew();
                modelo = new Model(ruta);
                modeloCargado = modelo;
                Plugin.Log.LogInfo(string.Format("Modelo de {0} cargado en {1} ms", NombreIdioma(), reloj.ElapsedMilliseconds));

                string parcialAnterior = "";
                string[] palabrasUsadas = null;
                while (!salir)
                {
                    // The timeout lets the loop re-check salir and the word list even when no
                    // audio arrives.
                    hayAudio.WaitOne(500);
                    string[] palabras = pedidas;
                    // Reference comparison: CambiarPalabras only replaces the array when the
                    // contents differ.
                    if (palabras != palabrasUsadas)
                    {
                        palabrasUsadas = palabras;
                        // Validar rebuilds activas, which Comprobar uses in both modes.
                        Validar(modelo, palabras);
                        if (modo == Modo.Sensitive)
                        {
                            // La gramática cambia con las palabras: hay que crear otro reconocedor.
                            reconocedor?.Dispose();
                            reconocedor = null;
                        }
                    }
                    while (!salir && cola.TryDequeue(out Trozo trozo))
                    {
                        // A new recogniser is needed on first use, after a Sensitive word change,
                        // or when the sample rate changes, since the rate is fixed when it is
                        // created.
                        if (reconocedor == null || trozo.Frecuencia != frecuencia)
                        {
                            reconocedor?.Dispose();
                            frecuencia = trozo.Frecuencia;
                            // With no known words yet, Sensitive mode falls back to free dictation
                            // until the next list change rebuilds it with a grammar.
                            reconocedor = modo == Modo.Sensitive && activas.Count > 0
                                ? new VoskRecognizer(modelo, frecuencia, Gramatica())
                                : new VoskRecognizer(modelo, frecuencia);
                            // Word-level entries with confidences are what PalabraJson reads, in
                            // both final and partial results.
                            reconocedor.SetWords(true);
                            reconocedor.SetPartialWords(true);
                            Plugin.Log.LogInfo(string.Format("Escuchando el micrófono del juego a {0} Hz ({1}, modo {2}, confianza mínima {3:0.00})", frecuencia, NombreIdioma(), modo, confianzaMinima));
                        }
                        // True marks the end of an utterance, so Result holds final words and
                        // every one of them is checked.
                        if (reconocedor.AcceptWaveform(trozo.Muestras, trozo.Muestras.Length))
                        {
                            Leer(reconocedor.Result());
                            // Cleared so the first partial of the next utterance is not mistaken
                            // for a repeat.
                            parcialAnterior = "";
                            if (oidas.Count > 0)
                            {
                                if (Plugin.RegistroDetallado.Value)
                                {
                                    Plugin.Log.LogInfo("Frase: " + Describir());
                                }
                                Comprobar(oidas.Count, "frase completa", null);
                            }
                        }
                        else if (modo == Modo.Strict)
                        {
                            // Only Strict mode checks partial results; Sensitive mode waits for
                            // the end of each utterance.
                            string parcial = reconocedor.PartialResult();
                            // The same partial often repeats across chunks; skipping repeats
                            // avoids re-parsing and re-checking identical words.
                            if (parcial != parcialAnterior)
                            {
                                parcialAnterior = parcial;
                                Leer(parcial);
                                if (oidas.Count > 0)
                                {
                                    // La última palabra del resultado parcial puede estar a medias.
                                    Comprobar(oidas.Count - 1, "a mitad de frase", reconocedor);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the thread for good: detection stops, but the game keeps
                // running.
                Plugin.Log.LogError(string.Format("Fallo en el hilo de reconocimiento: {0}", e));
            }
            finally
            {
                // Cleared before disposal so Conoce stops querying this model.
                modeloCargado = null;
                reconocedor?.Dispose();
                modelo?.Dispose();
            }
        }

        private static string NombreIdioma()
        {
            return ingles ? "inglés" : "español";
        }

        /// <summary>
        /// Rebuilds activas from the requested words. It keeps only non-empty single words the
        /// model knows (FindWord &gt;= 0) and logs the rest once per list change.
        /// </summary>
        private static void Validar(Model modelo, string[] palabras)
        {
            activas.Clear();
            List<string> desconocidas = new List<string>();
            foreach (string palabra in palabras)
            {
                if (palabra.Length > 0 && palabra.IndexOf(' ') < 0 && modelo.FindWord(palabra) >= 0)
                {
                    activas.Add(palabra);
                }
                else
                {
                    desconocidas.Add(palabra);
                }
            }
            if (desconocidas.Count > 0)
            {
                Plugin.Log.LogWarning("Palabras de esta ronda que tu modelo de " + NombreIdioma() + " no conoce y no puede detectar: " + string.Join(", ", desconocidas));
            }
        }

        /// <summary>
        /// Builds a Vosk grammar as a JSON array. For example, activas {cat, dog} gives ["cat",
        /// "dog", "[unk]"], where "[unk]" gives other speech somewhere to go besides the listed
        /// words.
        /// </summary>
        private static string Gramatica()
        {
            StringBuilder texto = new StringBuilder("[");
            foreach (string palabra in activas)
            {
                texto.Append('"').Append(palabra).Append("\", ");
            }
            return texto.Append("\"[unk]\"]").ToString();
        }

        /// <summary>
        /// Replaces oidas with the words of one result, in order. A confidence that fails to parse
        /// is left at 0.
        /// </summary>
        private static void Leer(string json)
        {
            oidas.Clear();
            foreach (Match encontrada in PalabraJson.Matches(json))
            {
                float.TryParse(encontrada.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float confianza);
                oidas.Add(new Oida { Palabra = encontrada.Groups[2].Value, Confianza = confianza });
            }
        }

        /// <summary>
        /// Produces text such as "cat(0.87) dog(1.00)" for the verbose log.
        /// </summary>
        private static string Describir()
        {
            StringBuilder texto = new StringBuilder();
            foreach (Oida oida in oidas)
            {
                texto.Append(oida.Palabra).Append('(').Append(oida.Confianza.ToString("0.00", CultureInfo.InvariantCulture)).Append(") ");
            }
            return texto.ToString().TrimEnd();
        }

        /// <summary>
        /// Queues the first word among the first cuantas heard that is active and meets the
        /// confidence floor. For example, a partial of three words has only its first two checked.
        /// </summary>
        private static void Comprobar(int cuantas, string origen, VoskRecognizer reiniciar)
        {
            int encontrada = -1;
            for (int i = 0; i < cuantas; i++)
            {
                if (oidas[i].Confianza >= confianzaMinima && activas.Contains(oidas[i].Palabra))
                {
                    encontrada = i;
                    break;
                }
            }
            if (encontrada < 0)
            {
                return;
            }
            // Resetting the partial recogniser drops words already matched, so the next partial
            // does not report them again. The reset happens even if the cooldown below discards
            // this hit.
            reiniciar?.Reset();

            long ahora = Stopwatch.GetTimestamp();
            // For example, a hit 1.5 s after the last accepted one is discarded without moving
            // ultimaDeteccion, so the gap always counts from the last accepted detection.
            if (ultimaDeteccion != 0L && (double)(ahora - ultimaDeteccion) / Stopwatch.Frequency < SegundosEntreDetecciones)
            {
                return;
            }
            ultimaDeteccion = ahora;

            Oida oida = oidas[encontrada];
            Detecciones.Enqueue(new Deteccion
            {
                Palabra = oida.Palabra,
                Origen = origen + ", confianza " + oida.Confianza.ToString("0.00", CultureInfo.InvariantCulture)
            });
        }

        /// <summary>Busca el modelo del idioma en la carpeta del plugin; si solo está el .zip, lo descomprime en la caché de BepInEx.</summary>
        private static string BuscarModelo()
        {
            // Model folders and zips are recognised by this marker in their names.
            string marca = ingles ? "-en-" : "-es-";
            string encontrado = BuscarModeloEn(carpeta, marca);
            if (encontrado != null)
            {
                return encontrado;
            }
            // Only the first matching zip found in any subfolder is used.
            string[] zips = Directory.GetFiles(carpeta, "vosk-model*" + marca + "*.zip", SearchOption.AllDirectories);
            if (zips.Length == 0)
            {
                return null;
            }
            // The zip is extracted once into the BepInEx cache under its own name. The marker file
            // is written last, so an extraction cut short leaves no marker and is wiped and redone
            // on the next start.
            string destino = Path.Combine(BepInEx.Paths.CachePath, "ForbiddenWords", Path.GetFileNameWithoutExtension(zips[0]));
            string hecho = Path.Combine(destino, ".descomprimido");
            if (!File.Exists(hecho))
            {
                if (Directory.Exists(destino))
                {
                    Directory.Delete(destino, true);
                }
                Directory.CreateDirectory(destino);
                ZipFile.ExtractToDirectory(zips[0], destino);
                File.WriteAllText(hecho, "");
                Plugin.Log.LogInfo("Modelo descomprimido en " + destino);
            }
            // The extracted tree is searched the same way, since the model folder may sit deeper
            // than the destination.
            return BuscarModeloEn(destino, marca);
        }

        /// <summary>
        /// A model folder is one holding am/final.mdl whose own name contains the marker. The first
        /// one in GetFiles order is returned.
        /// </summary>
        private static string BuscarModeloEn(string raiz, string marca)
        {
            foreach (string archivo in Directory.GetFiles(raiz, "final.mdl", SearchOption.AllDirectories))
            {
                string am = Path.GetDirectoryName(archivo);
                if (am != null && Path.GetFileName(am) == "am")
                {
                    string modelo = Path.GetDirectoryName(am);
                    if (modelo != null && Path.GetFileName(modelo).Contains(marca))
                    {
                        return modelo;
                    }
                }
            }
            return null;
        }
    }
}
