// The start: plays the host's part. Loads the BepInEx plug-ins of a game folder as BepInEx does,
// starts a level, hosts a room (or joins one), plays a WAV into the local player's microphone in
// real time and prints what the screen shows; at the end the game quits (OnDestroy).
//   Example JUEGO AUDIO.wav [--desde S] [--segundos S] [--niveles N]
//           [--remoto NOMBRE PALABRA SEGUNDO] [--cliente palabra,palabra]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Voice;
using TMPro;
using UnityEngine;

string juego = args[0];
float desde = 4f, segundos = 20f, segundoRemoto = 0f;
int niveles = 0;
string remoto = null, palabraRemota = null, cliente = null;
for (int i = 2; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--desde": desde = float.Parse(args[++i]); break;
        case "--segundos": segundos = float.Parse(args[++i]); break;
        case "--niveles": niveles = int.Parse(args[++i]); break;
        case "--remoto": remoto = args[++i]; palabraRemota = args[++i]; segundoRemoto = float.Parse(args[++i]); break;
        case "--cliente": cliente = args[++i]; break;
        default: Console.Error.WriteLine("Opción desconocida: " + args[i]); return 2;
    }
}

// El audio: PCM de 16 bits (voz short) o float de 32 bits (voz float).
byte[] wav = File.ReadAllBytes(args[1]);
int formato = 0, canales = 1, frecuencia = 16000, bits = 16, datos = 0, largo = 0;
for (int p = 12; p + 8 <= wav.Length; p += 8 + BitConverter.ToInt32(wav, p + 4))
{
    string id = Encoding.ASCII.GetString(wav, p, 4);
    if (id == "fmt ")
    {
        formato = BitConverter.ToInt16(wav, p + 8);
        canales = BitConverter.ToInt16(wav, p + 10);
        frecuencia = BitConverter.ToInt32(wav, p + 12);
        bits = BitConverter.ToInt16(wav, p + 22);
    }
    else if (id == "data") { datos = p + 8; largo = Math.Min(BitConverter.ToInt32(wav, p + 4), wav.Length - datos); break; }
}
bool flotante = formato == 3 && bits == 32;
if (!flotante && bits != 16) { Console.Error.WriteLine("El WAV debe ser PCM de 16 bits o float de 32 bits."); return 2; }
int muestras = largo / (bits / 8);
float[] audioFloat = new float[flotante ? muestras : 0];
short[] audioShort = new short[flotante ? 0 : muestras];
Buffer.BlockCopy(wav, datos, flotante ? audioFloat : audioShort, 0, muestras * (bits / 8));

Paths.GameRootPath = juego;
// kernel32 es del sistema: aquí, el de stubs/, junto al ejemplo.
AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, nombre) =>
    nombre == "kernel32" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libkernel32.so")) : IntPtr.Zero;
if (cliente != null) PhotonNetwork.Unirse(2, 1);
else PhotonNetwork.Alojar();

// Como BepInEx: cada clase BaseUnityPlugin con BepInPlugin, en su propio GameObject.
foreach (string dll in Directory.GetFiles(Path.Combine(juego, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
{
    Type[] tipos;
    try { tipos = Assembly.LoadFrom(dll).GetTypes(); }
    catch (Exception e) when (e is BadImageFormatException || e is ReflectionTypeLoadException) { continue; }
    foreach (Type tipo in tipos.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
    {
        var objeto = new GameObject(tipo.FullName);
        UnityEngine.Object.DontDestroyOnLoad(objeto);
        objeto.AddComponent(tipo);
    }
}

int actorRemoto = PhotonNetwork.LocalPlayer.ActorNumber == 1 ? 2 : 3;
Partida.EmpezarNivel(niveles, flotante, frecuencia, canales, "JUGADOR",
    remoto != null ? new[] { (actorRemoto, remoto) } : Array.Empty<(int, string)>());
if (cliente != null)
{
    // El anfitrión remoto ya sorteó sus palabras: las deja en la sala.
    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
    {
        { "ForbiddenWords.words", string.Join("|", cliente.Split(',').Select(p => p.Trim())) },
        { "ForbiddenWords.round", 1 }
    });
}

// El micrófono manda tramas de 20 ms al ritmo del reloj: silencio y, desde --desde, el WAV.
static T[] Trama<T>(T[] audio, long desde, int cuantas)
{
    var trama = new T[cuantas];
    for (int i = 0; i < cuantas; i++)
        if (desde + i >= 0 && desde + i < audio.Length) trama[i] = audio[desde + i];
    return trama;
}
const float Dt = 1f / 30f;
int porTrama = frecuencia / 50 * canales;
long tramas = 0, inicio = (long)(desde * frecuencia) * canales;
string enPantalla = "";
var reloj = Stopwatch.StartNew();
for (int n = 1; n * Dt <= segundos; n++)
{
    float ahora = n * Dt;
    Bucle.Fotograma(Dt);
    for (; (tramas + 1) * 0.02f <= ahora; tramas++)
    {
        if (flotante) ((LocalVoiceAudioFloat)Partida.VozLocal).Hablar(Trama(audioFloat, tramas * porTrama - inicio, porTrama));
        else ((LocalVoiceAudioShort)Partida.VozLocal).Hablar(Trama(audioShort, tramas * porTrama - inicio, porTrama));
    }
    if (remoto != null && segundoRemoto > ahora - Dt && segundoRemoto <= ahora)
    {
        Console.WriteLine($"[Ejemplo] {remoto} dice \"{palabraRemota}\"");
        PhotonNetwork.RecibirDe(actorRemoto, 147, new object[] { "braneza.forbiddenwords", palabraRemota });
    }
    // Lo que muestra la pantalla, sin las etiquetas de formato.
    TextMeshProUGUI texto = Bucle.Buscar<TextMeshProUGUI>().FirstOrDefault(t => t.name == "Texto");
    string visible = texto ? Regex.Replace(texto.text, "<[^>]*>", "") : "";
    if (visible != enPantalla)
    {
        enPantalla = visible;
        Console.WriteLine($"[Pantalla {ahora:0.0} s] " + (visible.Length > 0 ? visible.Replace("\n", " / ") : "(nada)"));
    }
    int espera = (int)(ahora * 1000 - reloj.ElapsedMilliseconds);
    if (espera > 0) Thread.Sleep(espera);
}
Bucle.Salir();
return 0;
