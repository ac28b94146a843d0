// Stand-in for Vosk's C# package: it hands recognition on to Debian's pocketsphinx through P/Invoke.
// Model folder (made by stubs/modelo-en.sh): am/ acoustic model, graph/words.dict, graph/lm.bin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Vosk
{
    /// <summary>Vosk's global settings.</summary>
    public static class Vosk
    {
        /// <summary>Accepted and ignored: pocketsphinx always logs to /dev/null here.</summary>
        public static void SetLogLevel(int level) { }
    }

    /// <summary>A model folder. Only its dictionary is read here; recognizers load the rest.</summary>
    public class Model : IDisposable
    {
        internal readonly string Carpeta;
        private readonly Dictionary<string, int> palabras = new Dictionary<string, int>();

        /// <summary>Reads graph/words.dict; throws an IOException when it is missing.</summary>
        public Model(string path)
        {
            Carpeta = path;
            string[] lineas = File.ReadAllLines(Path.Combine(path, "graph", "words.dict"));
            for (int i = lineas.Length - 1; i >= 0; i--)
            {
                palabras[Limpia(lineas[i].Split(' ', '\t')[0])] = i;
            }
        }

        /// <summary>The word's first line in graph/words.dict, or -1 if the model doesn't know it.</summary>
        public int FindWord(string word) => palabras.TryGetValue(word, out int i) ? i : -1;

        /// <summary>Nothing native to free: the model's files are loaded by each recognizer.</summary>
        public void Dispose() { }

        /// <summary>"word(2)" (another pronunciation) reads as "word".</summary>
        internal static string Limpia(string w)
        {
            int p = w.IndexOf('(');
            return p > 0 && w.EndsWith(")") ? w.Substring(0, p) : w;
        }
    }

    /// <summary>One pocketsphinx decoder at one sample rate, answering in Vosk's JSON.</summary>
    public class VoskRecognizer : IDisposable
    {
        private IntPtr ps, config;
        private readonly HashSet<string> gramatica;
        // The caller's rate; the decoder's, 16 kHz at least (the model's filters reach 6800 Hz).
        private readonly int entrada, porSegundo;
        private bool palabras, parciales, enVoz;
        // The ended phrase's result until Result() takes it; the phrase's samples (when silent, the last second).
        private string listo;
        private readonly List<short> frase = new List<short>();

        /// <summary>Free dictation with the model's language model.</summary>
        public VoskRecognizer(Model model, float sampleRate)
        {
            string m = model.Carpeta;
            entrada = (int)sampleRate;
            porSegundo = Math.Max(entrada, 16000);
            string[] args =
            {
                "-hmm", Path.Combine(m, "am"), "-dict", Path.Combine(m, "graph", "words.dict"),
                "-lm", Path.Combine(m, "graph", "lm.bin"), "-samprate", porSegundo.ToString(CultureInfo.InvariantCulture),
                "-nfft", porSegundo > 16000 ? "2048" : "512", "-bestpath", "yes", "-logfn", "/dev/null",
            };
            config = cmd_ln_parse_r(IntPtr.Zero, ps_args(), args.Length, args, 0);
            ps = config == IntPtr.Zero ? IntPtr.Zero : ps_init(config);
            if (ps == IntPtr.Zero)
            {
                Dispose();
                throw new IOException("pocketsphinx could not load " + m);
            }
            ps_start_utt(ps);
        }

        /// <summary>Grammar: a JSON list like ["gato", "perro", "[unk]"]. The phrase is decoded
        /// as dictation, and every word the list doesn't hold comes out as [unk].</summary>
        public VoskRecognizer(Model model, float sampleRate, string grammar) : this(model, sampleRate)
        {
            gramatica = new HashSet<string>(grammar.Split('"').Where((t, i) => i % 2 == 1).SelectMany(t => t.Split(' ')));
        }

        /// <summary>Whether Result() lists the words (conf, end, start, word).</summary>
        public void SetWords(bool words) => palabras = words;

        /// <summary>Whether PartialResult() lists the words.</summary>
        public void SetPartialWords(bool partial_words) => parciales = partial_words;

        /// <summary>Decodes len samples; true when a phrase has just ended in silence.</summary>
        public bool AcceptWaveform(short[] data, int len)
        {
            if (entrada < porSegundo)
            {
                data = Subir(data, len);
                len = data.Length;
            }
            frase.AddRange(new ArraySegment<short>(data, 0, len));
            ps_process_raw(ps, data, (UIntPtr)len, 0, 0);
            bool antes = enVoz;
            enVoz = ps_get_in_speech(ps) != 0;
            if (antes && !enVoz)
            {
                listo = Cerrar();
                return true;
            }
            if (!enVoz && frase.Count > porSegundo)
            {
                frase.RemoveRange(0, frase.Count - porSegundo);
            }
            return false;
        }

        /// <summary>The ended phrase; with none, what was heard so far, which ends the phrase.</summary>
        public string Result()
        {
            string r = listo ?? Cerrar();
            listo = null;
            return r;
        }

        /// <summary>The phrase so far; every word's conf is 1.</summary>
        public string PartialResult() => Json(false);

        /// <summary>Drops the phrase being heard and starts a new one.</summary>
        public void Reset() { ps_end_utt(ps); ps_start_utt(ps); enVoz = false; listo = null; frase.Clear(); }

        public void Dispose() { ps_free(ps); cmd_ln_free_r(config); ps = config = IntPtr.Zero; }

        // Linear interpolation up to the decoder's rate.
        private short[] Subir(short[] d, int len)
        {
            short[] o = new short[(int)((long)len * porSegundo / entrada)];
            for (int k = 0; k < o.Length; k++)
            {
                double x = (double)k * entrada / porSegundo;
                int a = (int)x;
                o[k] = (short)(d[a] + (d[Math.Min(a + 1, len - 1)] - d[a]) * (x - a));
            }
            return o;
        }

        // The ended phrase is decoded again in one go: batch CMN, as the model's feat.params
        // asks, hears a fresh decoder's first phrases much better than the live pass.
        private string Cerrar()
        {
            ps_end_utt(ps);
            ps_start_utt(ps);
            ps_process_raw(ps, frase.ToArray(), (UIntPtr)frase.Count, 0, 1);
            ps_end_utt(ps);
            string json = Json(true);
            ps_start_utt(ps);
            frase.Clear();
            enVoz = false;
            return json;
        }

        // Vosk's JSON; conf is the word's posterior (final) or 1 (partial); 100 frames a second.
        private string Json(bool final)
        {
            StringBuilder texto = new StringBuilder(), items = new StringBuilder();
            IntPtr lm = ps_get_logmath(ps);
            for (IntPtr seg = ps_seg_iter(ps); seg != IntPtr.Zero; seg = ps_seg_next(seg))
            {
                string w = Marshal.PtrToStringUTF8(ps_seg_word(seg));
                if (w.StartsWith("<") || w.StartsWith("["))
                {
                    continue;
                }
                w = Model.Limpia(w);
                w = gramatica == null || gramatica.Contains(w) ? w : "[unk]";
                ps_seg_frames(seg, out int sf, out int ef);
                double conf = final ? Math.Min(1, logmath_exp(lm, ps_seg_prob(seg, out _, out _, out _))) : 1;
                texto.Append(texto.Length > 0 ? " " : "").Append(w);
                items.Append(items.Length > 0 ? ", " : "").AppendFormat(CultureInfo.InvariantCulture,
                    "{{\"conf\" : {0:0.0#####}, \"end\" : {1:0.00}, \"start\" : {2:0.00}, \"word\" : \"{3}\"}}", conf, (ef + 1) / 100.0, sf / 100.0, w);
            }
            string valor = $"\"{(final ? "text" : "partial")}\" : \"{texto}\"", arr = $"\"{(final ? "" : "partial_")}result\" : [{items}]";
            return "{" + (!(final ? palabras : parciales) || items.Length == 0 ? valor : final ? arr + ", " + valor : valor + ", " + arr) + "}";
        }

        // pocketsphinx 5prealpha's C API.
        private const string PS = "libpocketsphinx.so.3", SB = "libsphinxbase.so.3";
        [DllImport(PS)] static extern IntPtr ps_args();
        [DllImport(PS)] static extern IntPtr ps_init(IntPtr config);
        [DllImport(PS)] static extern int ps_free(IntPtr ps);
        [DllImport(PS)] static extern IntPtr ps_get_logmath(IntPtr ps);
        [DllImport(PS)] static extern int ps_start_utt(IntPtr ps);
        [DllImport(PS)] static extern int ps_process_raw(IntPtr ps, short[] data, UIntPtr n_samples, int no_search, int full_utt);
        [DllImport(PS)] static extern int ps_end_utt(IntPtr ps);
        [DllImport(PS)] static extern byte ps_get_in_speech(IntPtr ps);
        [DllImport(PS)] static extern IntPtr ps_seg_iter(IntPtr ps);
        [DllImport(PS)] static extern IntPtr ps_seg_next(IntPtr seg);
        [DllImport(PS)] static extern IntPtr ps_seg_word(IntPtr seg);
        [DllImport(PS)] static extern void ps_seg_frames(IntPtr seg, out int sf, out int ef);
        [DllImport(PS)] static extern int ps_seg_prob(IntPtr seg, out int ascr, out int lscr, out int lback);
        // argv as char* strings (UTF-8 on Linux).
        [DllImport(SB)] static extern IntPtr cmd_ln_parse_r(IntPtr inout, IntPtr defn, int argc, string[] argv, int strict);
        [DllImport(SB)] static extern int cmd_ln_free_r(IntPtr config);
        [DllImport(SB)] static extern double logmath_exp(IntPtr lmath, int logb_p);
    }
}
