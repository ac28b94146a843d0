using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using PalabraProhibida;
using Photon.Voice;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// One game folder and one started plugin for the whole run, as BepInEx would start it: the
/// plugin folder holds the plugin, Harmony, libvosk.dll (pocketsphinx) and only the model's zip.
/// </summary>
internal static class Entorno
{
    internal static readonly string Raiz = BuscarRaiz(AppContext.BaseDirectory);
    internal static readonly string Juego = Path.Combine(AppContext.BaseDirectory, "juego");
    internal static readonly string Carpeta = Path.Combine(Juego, "BepInEx", "plugins", "ForbiddenWords");
    private static List<string> lineas => Oyente.Lineas;
    private static Stopwatch reloj => Oyente.Reloj;
    internal static List<short[]> Oidas { get => Oyente.Oidas; set => Oyente.Oidas = value; }

    static Entorno()
    {
        // Cada ejecución empieza de cero: sin ajustes ni modelo descomprimido de la anterior.
        if (Directory.Exists(Juego)) Directory.Delete(Juego, true);
        Preparar(Juego, "[Words]\nStartingWords = 99\n");
        ManualLogSource.AlEscribir += Oyente.Anotar;
        new Harmony("pruebas").Patch(AccessTools.Method(typeof(Reconocedor), nameof(Reconocedor.Alimentar)),
                                     prefix: new HarmonyMethod(typeof(Oyente), nameof(Oyente.Escuchar)));
        Paths.GameRootPath = Juego;
        BaseUnityPlugin.UbicacionSiguiente = Path.Combine(Carpeta, "PalabraProhibida.dll");
        Conservar(new GameObject("BepInEx").AddComponent<Plugin>());
        Assert.True(SpinWait.SpinUntil(() => Hay("Modelo de inglés cargado") > 0, 60000), "el modelo no cargó");
    }

    private static string BuscarRaiz(string d) => File.Exists(Path.Combine(d, "stubs", "modelo-en.sh")) ? d : BuscarRaiz(Path.GetDirectoryName(d.TrimEnd('/')));

    /// <summary>A game folder laid out as the README does, with the model as a zip and the given settings.</summary>
    internal static void Preparar(string juego, string ajustes)
    {
        string carpeta = Path.Combine(juego, "BepInEx", "plugins", "ForbiddenWords"), zip = Path.Combine(carpeta, "vosk-model-en-us-pocketsphinx.zip");
        Directory.CreateDirectory(carpeta);
        Directory.CreateDirectory(Path.Combine(juego, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(juego, "BepInEx", "config", Plugin.Guid + ".cfg"), ajustes);
        foreach (string dll in new[] { "PalabraProhibida.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(carpeta, dll), true);
        if (!File.Exists(Path.Combine(carpeta, "libvosk.dll")))
            File.CreateSymbolicLink(Path.Combine(carpeta, "libvosk.dll"), 
                Directory.GetFiles("/usr/lib", "libpocketsphinx.so.3", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1 })[0]);
        string principal = Path.Combine(Carpeta, Path.GetFileName(zip));
        if (File.Exists(zip)) return;
        if (File.Exists(principal)) { File.Copy(principal, zip); return; }
        string modelo = Path.Combine(juego, "vosk-model-en-us-pocketsphinx");
        Ejecutar("bash", Path.Combine(Raiz, "stubs", "modelo-en.sh"), modelo);
        ZipFile.CreateFromDirectory(modelo, zip, CompressionLevel.Fastest, true);
        Directory.Delete(modelo, true);
    }

    internal static string Ejecutar(string programa, params string[] argumentos)
    {
        var info = new ProcessStartInfo(programa) { RedirectStandardOutput = true };
        foreach (string a in argumentos) info.ArgumentList.Add(a);
        using Process p = Process.Start(info);
        string salida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, programa + " falló: " + salida);
        return salida;
    }

    internal static void Conservar(Component c) => UnityEngine.Object.DontDestroyOnLoad(c.gameObject);

    internal static int Hay(string texto) { lock (lineas) return lineas.Count(l => l.Contains(texto)); }

    /// <summary>The example run on a game folder with a phrase in which "door" is heard with a confidence of 0.01.</summary>
    internal static string Ejemplo(string juego, params string[] opciones)
    {
        string wav = Path.Combine(juego, "monster.wav");
        Ejecutar("flite", "-voice", "slt", "-t", "behind the door there is a monster", "-o", wav);
        return Ejecutar("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), juego, wav }.Concat(opciones).ToArray());
    }

    /// <summary>A new level with the tests' settings, hosting the room or as a client, run until the word list has shown.</summary>
    internal static void Nivel(bool host = true, int superados = 0, bool flotante = false, int frecuencia = 16000, int canales = 1,
                               string palabras = "monster, door", params (int, string)[] remotos)
    {
        // Los ajustes de partida, sea lo que sea lo que dejó otra prueba.
        Plugin.PalabrasPersonalizadas.Value = palabras;
        Plugin.PalabrasIniciales.Value = 2;
        Plugin.PalabrasPorNivel.Value = 1;
        Plugin.MaximoPalabras.Value = 8;
        Plugin.SegundosLista.Value = 8f;
        Plugin.DuracionEnemigo.Value = 60f;
        Plugin.EsperaEntreApariciones.Value = 0f;
        Plugin.MaximoALaVez.Value = 0;
        Plugin.PermitirGrupos.Value = false;
        if (host) Photon.Pun.PhotonNetwork.Alojar();
        else Photon.Pun.PhotonNetwork.Unirse(2, 1);
        Partida.EmpezarNivel(superados, flotante, frecuencia, canales, "JUGADOR", remotos);
        Frames(3f);
    }

    /// <summary>A level as a client, whose remote host has put its words and round in the room.</summary>
    internal static void Cliente(string palabras, int ronda)
    {
        Nivel(host: false);
        Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable
        {
            { "ForbiddenWords.words", palabras }, { "ForbiddenWords.round", ronda }
        });
    }

    internal static void Frames(float segundos)
    {
        for (float t = 0; t < segundos; t += 0.05f) Bucle.Fotograma(0.05f);
    }

    /// <summary>Runs frames (about real time) until the condition holds or the seconds run out.</summary>
    internal static bool Hasta(Func<bool> condicion, float segundos)
    {
        var espera = Stopwatch.StartNew();
        while (!condicion())
        {
            if (espera.Elapsed.TotalSeconds > segundos) return false;
            Bucle.Fotograma(0.05f);
            Thread.Sleep(20);
        }
        return true;
    }

    internal static string Pantalla()
    {
        TextMeshProUGUI texto = Bucle.Buscar<TextMeshProUGUI>().FirstOrDefault(t => t.name == "Texto");
        return texto ? texto.text : null;
    }

    /// <summary>Speech made by flite, then a second of silence, into the local voice (16 kHz mono shorts).</summary>
    internal static void Decir(string frase)
    {
        // Fuera de la espera de 2 s del reconocedor.
        Thread.Sleep((int)Math.Max(0, Oyente.UltimaDeteccion + 2200 - reloj.ElapsedMilliseconds));
        string wav = Path.Combine(Juego, "frase.wav");
        Ejecutar("flite", "-voice", "slt", "-t", frase, "-o", wav);
        byte[] bytes = File.ReadAllBytes(wav);
        short[] audio = new short[(bytes.Length - 44) / 2 + 16000];
        Buffer.BlockCopy(bytes, 44, audio, 0, bytes.Length - 44);
        var voz = (LocalVoiceAudioShort)Partida.VozLocal;
        for (int i = 0; i < audio.Length; i += 1600) voz.Hablar(audio.Skip(i).Take(1600).ToArray());
    }
}

/// <summary>
/// The log and the recogniser's input, kept apart from Entorno: other threads write here while
/// Entorno is still starting the plugin.
/// </summary>
internal static class Oyente
{
    internal static readonly List<string> Lineas = new List<string>();
    internal static readonly Stopwatch Reloj = Stopwatch.StartNew();
    internal static long UltimaDeteccion = -10000;
    /// <summary>What Reconocedor.Alimentar received while a test listens, instead of the recogniser.</summary>
    internal static List<short[]> Oidas;

    internal static void Anotar(string linea)
    {
        lock (Lineas) Lineas.Add(linea);
        if (linea.Contains("Palabra prohibida detectada")) UltimaDeteccion = Reloj.ElapsedMilliseconds;
    }

    internal static bool Escuchar(short[] muestras)
    {
        Oidas?.Add(muestras);
        return Oidas == null;
    }
}
