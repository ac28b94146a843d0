/*
 * Each test runs against the one game folder and plugin that Entorno's static constructor starts,
 * one test at a time, so the plugin, its log and its settings are shared by all of them. Because
 * the log keeps every line of the run, many tests count a message before acting and expect exactly
 * one more after. Entorno.Nivel resets the settings at each level, and tests that change global
 * state restore it in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using PalabraProhibida;
using Photon.Pun;
using Photon.Voice;
using UnityEngine;
using Xunit;

namespace Tests;

public class PruebasArranque
{
    /// <summary>
    /// Harmony's record of patches on PlayerVoiceChat.PhotonVoiceCreated; its Owners are the
    /// Harmony ids that patched it, and its Postfixes are one entry per postfix added.
    /// </summary>
    private static Patches Parche() => Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerVoiceChat), "PhotonVoiceCreated"));

    [Fact]
    public void CargaVoskArrancaElReconocedorYPoneElParche()
    {
        // Exactly 1 means the native library was loaded once in the whole run, since every test
        // shares the log that Hay counts.
        Assert.Equal(1, Entorno.Hay("Vosk nativo cargado desde " + Path.Combine(Entorno.Carpeta, "libvosk.dll")));
        Assert.Equal(1, Entorno.Hay("Modelo de inglés cargado"));
        Assert.Contains(Plugin.Guid, Parche().Owners);
    }

    [Fact]
    public void LosAjustesVienenDelArchivoDentroDeSuRangoYSeEscribenTodos()
    {
        // Calling any Entorno member runs its static constructor first, so the plugin has started
        // and written its config before the file is read.
        Entorno.Hay("");
        string cfg = File.ReadAllText(Path.Combine(Entorno.Juego, "BepInEx", "config", Plugin.Guid + ".cfg"));
        // Entorno's setup wrote StartingWords = 99, so finding 30 shows that the out-of-range
        // value was replaced and written back.
        Assert.Contains("StartingWords = 30", cfg);
        // Counts "Name = " at line starts: twelve settings are written, including those missing
        // from the setup file.
        Assert.Equal(12, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void UnaSegundaCopiaSeApaga()
    {
        // Added while the first plugin is running, so this copy should disable itself and log that
        // it found another copy.
        Plugin copia = new GameObject("copia").AddComponent<Plugin>();
        Entorno.Conservar(copia);
        Assert.False(copia.enabled);
        Assert.Equal(1, Entorno.Hay("ForbiddenWords is also installed"));
    }

    [Fact]
    public void SinLibvoskNoArrancaNada()
    {
        string vacia = Directory.CreateTempSubdirectory().FullName;
        // Forces Entorno's static constructor now; run later, it would set UbicacionSiguiente
        // itself and overwrite the empty folder set below.
        Entorno.Hay("");
        // With the key cleared, this copy starts as if it were the first one.
        AppDomain.CurrentDomain.SetData("braneza.forbiddenwords.activo", null);
        BaseUnityPlugin.UbicacionSiguiente = Path.Combine(vacia, "PalabraProhibida.dll");
        try { Entorno.Conservar(new GameObject("sin vosk").AddComponent<Plugin>()); }
        finally
        {
            // Restored even if the copy throws, so later tests see the main plugin as the active
            // one.
            BaseUnityPlugin.UbicacionSiguiente = Path.Combine(Entorno.Carpeta, "PalabraProhibida.dll");
            AppDomain.CurrentDomain.SetData("braneza.forbiddenwords.activo", Plugin.Nombre);
        }
        Assert.Equal(1, Entorno.Hay("No encuentro libvosk.dll dentro de " + vacia));
        Assert.Equal(1, Entorno.Hay("ForbiddenWords 1.0.0 cargado"));
        // A single postfix means the copy without libvosk added no second patch.
        Assert.Single(Parche().Postfixes);
    }
}

public class PruebasOido
{
    [Fact]
    public void LaVozLocalSeMezclaAMonoYVaAlReconocedor()
    {
        // A 48 kHz stereo float voice; the expected output below has three samples, so Alimentar
        // receives no rate change.
        Entorno.Nivel(flotante: true, frecuencia: 48000, canales: 2);
        // A non-null list makes Oyente.Escuchar keep what Alimentar receives and skip the
        // recognizer.
        Entorno.Oidas = new();
        // Seven floats are three stereo frames plus one leftover that is dropped: (0.5+1)/2 = 0.75
        // gives 24575, (2+3)/2 = 2.5 is clipped to 32767, and (-2-2)/2 = -2 becomes -32767.
        try { ((LocalVoiceAudioFloat)Partida.VozLocal).Hablar(new[] { 0.5f, 1f, 2f, 3f, -2f, -2f, 0.25f }); }
        finally { Assert.Equal(new short[] { 24575, 32767, -32767 }, Entorno.Oidas.Single()); Entorno.Oidas = null; }
    }

    [Fact]
    public void LosShortSePromedianEnUnIntYLaVozDeOtroNoSeEngancha()
    {
        // Adds a remote player ANA as actor 2, whose PlayerVoiceChat is not the local one.
        Entorno.Nivel(canales: 2, remotos: (2, "ANA"));
        LocalVoice otra = Bucle.Buscar<PlayerVoiceChat>().Single(v => !v.photonView.IsMine).localVoice;
        Entorno.Oidas = new();
        // The sum of 32767 and 32767 is made in int, so it does not overflow; (-32768-32767)/2
        // truncates toward zero to -32767. ANA's voice adds nothing, so Oidas holds a single
        // array.
        try
        {
            ((LocalVoiceAudioShort)Partida.VozLocal).Hablar(new short[] { 32767, 32767, -32768, -32767 });
            ((LocalVoiceAudioShort)otra).Hablar(new short[] { 1000, 1000 });
        }
        finally { Assert.Equal(new short[] { 32767, -32767 }, Entorno.Oidas.Single()); Entorno.Oidas = null; }
    }
}

public class PruebasReconocimiento
{
    [Fact]
    public void StrictOyeLaPalabraYLaCallaOtraVezDentroDeLosDosSegundos()
    {
        Entorno.Nivel();
        const string Detectada = "Palabra prohibida detectada: \"monster\"";
        int antes = Entorno.Hay(Detectada);
        // The phrase says "monster" twice within two seconds; only the first should be detected.
        Entorno.Decir("monster, there is a big monster over there");
        Assert.True(Entorno.Hasta(() => Entorno.Hay(Detectada) > antes, 20));
        // A condition that never holds just runs frames for three seconds.
        Entorno.Hasta(() => false, 3);
        Assert.Equal(antes + 1, Entorno.Hay(Detectada));
    }

    [Fact]
    public void SensitiveOyeLaPalabraYCallaLaQueNoLlegaALaConfianza()
    {
        // A separate game folder, so the Sensitive settings do not touch the shared plugin.
        string juego = Path.Combine(Entorno.Juego, "sensible");
        Entorno.Preparar(juego, "[Words]\nCustomList = monster, door\n[Recognition]\nMode = Sensitive\n");
        // Runs Example.dll in its own process; per Ejemplo, "door" is heard there with confidence
        // 0.01, which is below 0.90.
        string salida = Entorno.Ejemplo(juego, "--desde", "3", "--segundos", "9");
        Assert.Contains("modo Sensitive, confianza mínima 0.90", salida);
        Assert.Contains("Palabra prohibida detectada: \"monster\"", salida);
        Assert.DoesNotContain("Palabra prohibida detectada: \"door\"", salida);
    }

    [Fact]
    public void ElZipDelModeloSeDescomprimeUnaSolaVez()
    {
        string destino = Path.Combine(Entorno.Juego, "BepInEx", "cache", "ForbiddenWords", "vosk-model-en-us-pocketsphinx");
        // The shared run unzipped the model once; the example process below uses the same folder
        // and should find the cached copy.
        Assert.Equal(1, Entorno.Hay("Modelo descomprimido en " + destino));
        string salida = Entorno.Ejemplo(Entorno.Juego, "--segundos", "2");
        Assert.Contains("Modelo de inglés cargado", salida);
        Assert.DoesNotContain("Modelo descomprimido", salida);
    }

    [Fact]
    public void UnaPalabraQueElModeloNoConoceSeAvisa()
    {
        // "xyzzy" is not in words.dict, so the host keeps only "monster" and logs the count of
        // unknown words.
        Entorno.Nivel(palabras: "monster, xyzzy");
        Assert.Equal(new[] { "monster" }, Red.Activas);
        Assert.True(Entorno.Hay("1 palabra(s) de la lista no existen en el vocabulario") > 0);
        // Un cliente las toma de la sala tal cual: avisa el reconocedor.
        Entorno.Cliente("door|xyzzy", 50);
        Assert.True(Entorno.Hasta(() => Entorno.Hay("no conoce y no puede detectar: xyzzy") > 0, 5));
    }
}

public class PruebasPalabras
{
    [Fact]
    public void ElHostSorteaSegunLosNivelesLasGuardaEnLaSalaYLasMuestra()
    {
        // With StartingWords 2 and WordsPerLevel 1, three levels passed give 2 + 3 = 5 words, all
        // drawn from the default bag.
        Entorno.Nivel(superados: 3, palabras: "");
        Assert.Equal(5, Red.Activas.Length);
        Assert.Empty(Red.Activas.Except(Listas.Bolsa("")));
        Assert.Equal(string.Join("|", Red.Activas), PhotonNetwork.CurrentRoom.CustomProperties["ForbiddenWords.words"]);
        Assert.StartsWith("<size=45%><color=#FF8A00>FORBIDDEN WORDS", Entorno.Pantalla());
    }

    [Fact]
    public void LaListaSeLimpiaYElSorteoNoRepiteNiPasaDeMaxWords()
    {
        // Entries are lowercased and split on commas, semicolons and newlines; the duplicate
        // "CAT", the entries with a space or '|', and the blanks are dropped, which leaves cat,
        // dog and x.
        Assert.Equal(new[] { "cat", "dog", "x" }, Listas.Bolsa(" Cat; dog,\nCAT, big house, a|b, ,x\r\n"));
        Assert.Contains("monster", Listas.Bolsa(" ,; "));
        var bolsa = Listas.Bolsa("uno, dos, tres");
        // Asking five from a bag of three yields three distinct words, and the next line checks
        // that the bag itself keeps all three.
        Assert.Equal(3, Listas.Sortear(bolsa, 5).Distinct().Count());
        Assert.Equal(3, bolsa.Count);
        // Ten levels would give 2 + 10 = 12 words; MaxWords caps this at 8.
        Entorno.Nivel(superados: 10, palabras: "");
        Assert.Equal(8, Red.Activas.Distinct().Count());
    }
}

public class PruebasRed
{
    private const string Marca = "braneza.forbiddenwords";

    /// <summary>
    /// Captures Console output, where the Photon stub prints events, and restores the previous
    /// writer even if the action throws.
    /// </summary>
    private static string Consola(Action accion)
    {
        TextWriter antes = Console.Out;
        var escrito = new StringWriter();
        Console.SetOut(escrito);
        try { accion(); }
        finally { Console.SetOut(antes); }
        return escrito.ToString();
    }

    [Fact]
    public void ElHostResuelveLaSuyaYLaDeOtroYAvisaATodos()
    {
        Entorno.Nivel(remotos: (2, "ANA"));
        string salida = Consola(() =>
        {
            Red.DeteccionLocal("monster");
            Entorno.Frames(0.1f);
        });
        // The host sends event 148 to the other players with the mark, a number and the word.
        Assert.Contains("[Photon] evento 148 → actor 2 (ANA): " + Marca + ", 1, monster", salida);
        Assert.Equal("<size=45%>JUGADOR SAID</size>\n\"MONSTER\"", Entorno.Pantalla());
        int antes = Entorno.Hay("m de ANA");
        // A remote detection arrives as event 147 with the mark and the word.
        PhotonNetwork.RecibirDe(2, 147, new object[] { Marca, "door" });
        Entorno.Frames(0.1f);
        Assert.Equal(antes + 1, Entorno.Hay("m de ANA"));
        Assert.Equal("<size=45%>ANA SAID</size>\n\"DOOR\"", Entorno.Pantalla());
    }

    [Fact]
    public void UnClienteMandaSuDeteccionAlMaster()
    {
        Entorno.Nivel(host: false);
        int antes = Entorno.Hay("Aparición");
        string salida = Consola(() => Red.DeteccionLocal("monster"));
        // A client does not spawn anything itself; it sends its detection to the master as event
        // 147.
        Assert.Contains("[Photon] evento 147 → actor 1 (master): " + Marca + ", monster", salida);
        Assert.Equal(antes, Entorno.Hay("Aparición"));
    }

    [Fact]
    public void ElHostIgnoraPalabrasFueraDeSuListaYEventosSinLaMarca()
    {
        Entorno.Nivel(remotos: (2, "ANA"));
        int antes = Entorno.Hay("Aparición");
        // Rejected in turn: a word outside the list, a different mod's mark, and a payload that is
        // not an array.
        PhotonNetwork.RecibirDe(2, 147, new object[] { Marca, "banana" });
        PhotonNetwork.RecibirDe(2, 147, new object[] { "otro.mod", "monster" });
        PhotonNetwork.RecibirDe(2, 147, "monster");
        Entorno.Frames(0.1f);
        Assert.Equal(antes, Entorno.Hay("Aparición"));
    }

    [Fact]
    public void UnNuevoHostSeQuedaConLasPalabrasDeLaSala()
    {
        Entorno.Cliente("gato|perro", 70);
        Entorno.Frames(1f);
        int rondas = Entorno.Hay("Ronda ");
        // Once promoted, the client should keep the room's words and start no new round.
        PhotonNetwork.PasarMaster();
        Entorno.Frames(1f);
        Assert.Equal(new[] { "gato", "perro" }, Red.Activas);
        Assert.Equal(rondas, Entorno.Hay("Ronda "));
    }

    [Fact]
    public void LosClientesVenLaListaUnaVezPorRonda()
    {
        Entorno.Cliente("gato|perro", 101);
        Entorno.Frames(3f);
        Assert.EndsWith("GATO  ·  PERRO", Entorno.Pantalla());
        // Eight seconds of display have passed, so the list is hidden.
        Entorno.Frames(10f);
        Assert.Null(Entorno.Pantalla());
        // A new round number in the room makes the list show again.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "ForbiddenWords.round", 102 } });
        Entorno.Frames(3f);
        Assert.EndsWith("GATO  ·  PERRO", Entorno.Pantalla());
    }
}

public class PruebasAparicion
{
    private static EnemyParent Ultimo() => EnemyDirector.instance.enemiesSpawned.Last();

    [Fact]
    public void ApareceCercaDelJugadorYSeRetiraPasadosLosSegundos()
    {
        Entorno.Nivel();
        // Set after Nivel, because Nivel resets it to 60 seconds.
        Plugin.DuracionEnemigo.Value = 3f;
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        EnemyParent enemigo = Ultimo();
        Entorno.Frames(1f);
        Assert.True(enemigo.Spawned);
        Assert.InRange(Vector3.Distance(enemigo.transform.position, PlayerAvatar.instance.transform.position), 4f, 12f);
        Assert.False(enemigo.firstSpawnPoint.Room.Truck);
        Entorno.Frames(3f);
        Assert.False(enemigo.Spawned);
    }

    [Fact]
    public void ElPuntoNuncaEstaEnElCamionYSinNingunoEntre4y12EsElMasCercano()
    {
        Entorno.Nivel();
        RoomVolume camion = LevelGenerator.Instance.LevelPathPoints.First(p => p.Room.Truck).Room;
        LevelPoint Punto(float x, RoomVolume sala)
        {
            LevelPoint p = new GameObject("punto").AddComponent<LevelPoint>();
            p.transform.position = new Vector3(x, 0f, 0f);
            p.Room = sala;
            return p;
        }
        LevelPoint cerca = Punto(2f, null), bien = Punto(8f, null);
        // Candidate points at x 6 in the truck, x 2 and x 8; the truck is never used and 8 lies in
        // the 4 to 12 range, so it is chosen. Once it is removed, 2 remains as the nearest
        // fallback.
        LevelGenerator.Instance.LevelPathPoints = new() { Punto(6f, camion), cerca, bien };
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Assert.Same(bien, Ultimo().firstSpawnPoint);
        LevelGenerator.Instance.LevelPathPoints.Remove(bien);
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Assert.Same(cerca, Ultimo().firstSpawnPoint);
    }

    [Fact]
    public void SeNiegaSinSerHostFueraDelNivelConElJugadorCaidoOSinEnemigo()
    {
        Entorno.Nivel(host: false);
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        Entorno.Nivel();
        PlayerAvatar.instance.isDisabled = true;
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        PlayerAvatar.instance.isDisabled = false;
        // Solo queda el grupo de dos: sin AllowGroups no hay enemigo que elegir.
        EnemyDirector.instance.enemyList.RemoveAll(e => e.spawnObjects.Count == 1);
        EnemyDirector.instance.enemiesDifficulty1.Clear();
        EnemyDirector.instance.enemiesDifficulty2.Clear();
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        foreach (string motivo in new[] { "no soy el host", "el jugador no está vivo", "no hay ningún enemigo" })
            Assert.True(Entorno.Hay(motivo) > 0, motivo);
        Plugin.PermitirGrupos.Value = true;
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Entorno.Frames(1f);
        // With groups allowed, both members of the group spawn.
        Assert.Equal(2, EnemyDirector.instance.enemiesSpawned.Count(e => e.Spawned && e.firstSpawnPointUsed));
        Bucle.CambiarEscena();
        int antes = Entorno.Hay("fuera de un nivel");
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        Assert.Equal(antes + 1, Entorno.Hay("fuera de un nivel"));
    }

    [Fact]
    public void MaxAtOnceCooldownYSecondsCero()
    {
        Entorno.Nivel();
        Plugin.MaximoALaVez.Value = 1;
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        // Con Seconds 0 se queda y deja de contarse.
        Plugin.DuracionEnemigo.Value = 0f;
        Entorno.Frames(1f);
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Plugin.MaximoALaVez.Value = 0;
        Plugin.EsperaEntreApariciones.Value = 5f;
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        Assert.False(Aparicion.Pedir(PlayerAvatar.instance));
        Plugin.EsperaEntreApariciones.Value = 0f;
        // The cooldown is set back to 0 before 5.5 s of frames run, after which a request is
        // granted again.
        Entorno.Frames(5.5f);
        Assert.True(Aparicion.Pedir(PlayerAvatar.instance));
        foreach (string motivo in new[] { "demasiados enemigos", "en espera" })
            Assert.True(Entorno.Hay(motivo) > 0, motivo);
    }
}

public class PruebasPantalla
{
    [Fact]
    public void LaListaVaDeCuatroEnCuatroYLaPalabraDichaPorEncima()
    {
        Entorno.Nivel();
        Pantalla.MostrarLista(new[] { "a", "b", "c", "d", "e", "f" });
        Entorno.Frames(2f);
        // Four words per line, joined by "  ·  " and uppercased.
        Assert.Equal("<size=45%><color=#FF8A00>FORBIDDEN WORDS</color></size>\nA  ·  B  ·  C  ·  D\nE  ·  F", Entorno.Pantalla());
        Pantalla.MostrarDicha("Ana", "gato");
        Entorno.Frames(0.1f);
        Assert.Equal("<size=45%>ANA SAID</size>\n\"GATO\"", Entorno.Pantalla());
    }

    [Fact]
    public void TrasLaPalabraVuelveLaListaYAlFinalSeOculta()
    {
        Entorno.Nivel();
        Pantalla.MostrarDicha("Ana", "gato");
        // The said word is shown for a while, then the list returns; four more seconds end the
        // list's display time.
        Entorno.Frames(4.6f);
        Assert.Contains("FORBIDDEN WORDS", Entorno.Pantalla());
        Entorno.Frames(4f);
        Assert.Null(Entorno.Pantalla());
    }
}
