// Stand-in for the host game's own classes (players, voice chat, level, enemies, UI), plus
// Partida, which starts a level the way the game would. Game events are printed as [Juego].
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Voice;
using TMPro;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public bool isDisabled;
    public PhotonView photonView;
}

public class PlayerVoiceChat : MonoBehaviour
{
    public PhotonView photonView;
    public LocalVoice localVoice;

    // El plugin le pone un Postfix con Harmony: que no se inline.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PhotonVoiceCreated() => Console.WriteLine($"[Juego] voz del actor {photonView.OwnerActorNr} creada");

    /// <summary>Creates the voice, then tells the game (and the patch) it exists.</summary>
    internal void CrearVoz(bool flotante, int frecuencia, int canales)
    {
        localVoice = flotante ? new LocalVoiceAudioFloat() : (LocalVoice)new LocalVoiceAudioShort();
        localVoice.Info = new VoiceInfo { SamplingRate = frecuencia, Channels = canales };
        PhotonVoiceCreated();
    }
}

public static class SemiFunc
{
    public static bool RunIsLevel() => LevelGenerator.Instance;
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static void CameraShake(float strength, float duration) => Console.WriteLine($"[Juego] sacudida de cámara {strength}");
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main }
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
    private void Awake() => instance = this;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool levelAnimationCompleted;
    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public GameObject EnemyParent;
    private int fotogramas;
    private float espera;

    private void Awake()
    {
        Instance = this;
        EnemyParent = new GameObject("Enemies");
        EnemyParent.transform.SetParent(transform, false);
    }

    // Generado a los tres fotogramas (la partida pasa a Main); la carga acaba 1 s después.
    private void Update()
    {
        if (!Generated && ++fotogramas >= 3)
        {
            Generated = true;
            if (GameDirector.instance) GameDirector.instance.currentState = GameDirector.gameState.Main;
            Console.WriteLine("[Juego] nivel generado");
        }
        else if (Generated && LoadingUI.instance && !LoadingUI.instance.levelAnimationCompleted && (espera += Time.deltaTime) >= 1f)
        {
            LoadingUI.instance.levelAnimationCompleted = true;
            Console.WriteLine("[Juego] termina la animación de carga");
        }
    }

    public void EnemySpawn(EnemySetup enemySetup, Vector3 position)
    {
        foreach (GameObject modelo in enemySetup.spawnObjects)
        {
            var padre = new GameObject(modelo.name).AddComponent<EnemyParent>();
            padre.transform.SetParent(EnemyParent.transform, false);
            padre.transform.position = position;
            padre.enemyName = modelo.name;
            padre.Enemy = padre.gameObject.AddComponent<Enemy>();
            padre.Enemy.Health = padre.gameObject.AddComponent<EnemyHealth>();
            EnemyDirector.instance.enemiesSpawned.Add(padre);
            Console.WriteLine($"[Juego] EnemySpawn {modelo.name} en {position}");
        }
    }
}

public class LevelPoint : MonoBehaviour { public RoomVolume Room; }

public class RoomVolume : MonoBehaviour { public bool Truck; }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private void Awake() => instance = this;

    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false) =>
        Console.WriteLine($"[Juego] los enemigos investigan {position} (radio {radius})");
}

public class EnemySetup : ScriptableObject { public List<GameObject> spawnObjects = new List<GameObject>(); }

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public Enemy Enemy;
    public bool Spawned;
    public float DespawnedTimer = 3f;
    public LevelPoint firstSpawnPoint;
    public bool firstSpawnPointUsed;
    private float spawnedTimer;

    public void SpawnedTimerSet(float time) => spawnedTimer = time;

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = UnityEngine.Random.Range(30f, 60f);
        Console.WriteLine($"[Juego] {enemyName} se va");
    }

    private void Update()
    {
        if (Spawned)
        {
            if ((spawnedTimer -= Time.deltaTime) <= 0f) Despawn();
            return;
        }
        if ((DespawnedTimer -= Time.deltaTime) > 0f) return;
        // La primera vez en su punto; después, en uno cualquiera del nivel.
        Vector3 donde = transform.position;
        List<LevelPoint> puntos = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (!firstSpawnPointUsed && firstSpawnPoint) { donde = firstSpawnPoint.transform.position; firstSpawnPointUsed = true; }
        else if (puntos?.Count > 0) donde = puntos[UnityEngine.Random.Range(0, puntos.Count)].transform.position;
        transform.position = donde;
        Spawned = true;
        spawnedTimer = UnityEngine.Random.Range(60f, 120f);
        Console.WriteLine($"[Juego] aparece {enemyName} en {donde}");
    }
}

public class Enemy : MonoBehaviour
{
    public bool HasHealth = true;
    public EnemyHealth Health;
    public void PlayerAdded(int photonID) => Console.WriteLine($"[Juego] {name} conoce al jugador {photonID}");
}

public class EnemyHealth : MonoBehaviour { public bool spawnValuable = true; }

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    private void Awake() => Instance = this;
    public void PlayLong() => Console.WriteLine("[Juego] glitch largo");
    public void PlayShort() => Console.WriteLine("[Juego] glitch corto");
}

public class BigMessageUI : MonoBehaviour
{
    public static BigMessageUI instance;
    public TextMeshProUGUI Text;
    private void Awake() => instance = this;
}

/// <summary>Starts levels the way the game does, for the example and the tests.</summary>
public static class Partida
{
    private static readonly TMP_FontAsset fuente = new TMP_FontAsset { name = "Teko-SemiBold SDF" };

    /// <summary>The local player's voice, created by the latest level.</summary>
    public static LocalVoice VozLocal;

    /// <summary>A new level in a new scene; every player's voice is created before it returns.</summary>
    public static void EmpezarNivel(int nivelesSuperados, bool vozFloat = true, int frecuencia = 48000, int canales = 1,
                                    string nombre = "JUGADOR", params (int actor, string nombre)[] remotos)
    {
        Bucle.CambiarEscena();
        if (!RunManager.instance) UnityEngine.Object.DontDestroyOnLoad(Nuevo<RunManager>("RunManager"));
        RunManager.instance.levelsCompleted = nivelesSuperados;
        GameDirector director = Nuevo<GameDirector>("GameDirector");
        Nuevo<LoadingUI>("LoadingUI");
        Nuevo<CameraGlitch>("CameraGlitch");
        BigMessageUI mensaje = Nuevo<BigMessageUI>("BigMessageUI");
        (mensaje.Text = mensaje.gameObject.AddComponent<TextMeshProUGUI>()).font = fuente;

        // Los jugadores: el local y los remotos, cada uno con su voz.
        PhotonNetwork.LocalPlayer.NickName = nombre;
        PlayerAvatar.instance = Avatar(director, PhotonNetwork.LocalPlayer.ActorNumber, nombre, Vector3.zero);
        for (int i = 0; i < remotos.Length; i++)
        {
            Avatar(director, remotos[i].actor, remotos[i].nombre, new Vector3(30f * (i + 1), 0f, 0f));
            if (PhotonNetwork.InRoom) PhotonNetwork.AgregarJugador(remotos[i].actor, remotos[i].nombre);
        }

        // Una rejilla cada 3 m; x, z <= -6 es el camión (tres puntos a 8-11 m del origen).
        LevelGenerator nivel = Nuevo<LevelGenerator>("LevelGenerator");
        RoomVolume camion = Nuevo<RoomVolume>("Truck"), sala = Nuevo<RoomVolume>("Room");
        camion.Truck = true;
        for (int x = -15; x <= 30 * remotos.Length + 15; x += 3)
            for (int z = -15; z <= 15; z += 3)
            {
                LevelPoint p = Nuevo<LevelPoint>("LevelPoint");
                p.transform.position = new Vector3(x, 0f, z);
                p.Room = x <= -6 && z <= -6 ? camion : sala;
                nivel.LevelPathPoints.Add(p);
            }

        // Los enemigos del nivel: Gnome viene en grupo de dos.
        EnemyDirector enemigos = Nuevo<EnemyDirector>("EnemyDirector");
        EnemySetup pato = Setup("Duck", 1), tunica = Setup("Robe", 1), gnomos = Setup("Gnome", 2);
        enemigos.enemyList.AddRange(new[] { pato, tunica, gnomos });
        enemigos.enemiesDifficulty1.Add(pato);
        enemigos.enemiesDifficulty2.Add(tunica);
        enemigos.enemiesDifficulty3.Add(gnomos);

        Console.WriteLine($"[Juego] nivel {nivelesSuperados + 1}");
        // El local va primero.
        List<PlayerVoiceChat> voces = Bucle.Buscar<PlayerVoiceChat>();
        voces.ForEach(v => v.CrearVoz(vozFloat, frecuencia, canales));
        VozLocal = voces[0].localVoice;
    }

    private static T Nuevo<T>(string nombre) where T : Component, new() => new GameObject(nombre).AddComponent<T>();

    private static PlayerAvatar Avatar(GameDirector director, int actor, string nombre, Vector3 donde)
    {
        PlayerAvatar a = Nuevo<PlayerAvatar>("PlayerAvatar " + nombre);
        a.playerName = nombre;
        a.transform.position = donde;
        a.photonView = a.gameObject.AddComponent<PhotonView>();
        a.photonView.OwnerActorNr = actor;
        a.photonView.ViewID = actor * 1000 + 1;
        a.gameObject.AddComponent<PlayerVoiceChat>().photonView = a.photonView;
        director.PlayerList.Add(a);
        return a;
    }

    // Los modelos quedan inactivos, como prefabs.
    private static EnemySetup Setup(string nombre, int cuantos)
    {
        var s = new EnemySetup { name = nombre };
        for (int i = 0; i < cuantos; i++) s.spawnObjects.Add(new GameObject(nombre));
        s.spawnObjects.ForEach(g => g.SetActive(false));
        return s;
    }
}
