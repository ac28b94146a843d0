using System.Collections.Generic;
using UnityEngine;

namespace PalabraProhibida;

// Invoca enemigos al gusto del host: elegimos uno de los que están en la lista del nivel,
// pedimos que aparezca de verdad cerca del jugador y lo retiramos pasado un tiempo.
internal static class Aparicion {
    /// <summary>
    /// One entry per enemy parent created by a request, tracked until its object is destroyed.
    /// </summary>
    private sealed class Invocado {
        public EnemyParent Padre;
        // El punto donde debe aparecer y la posición del jugador, que es hacia donde irá.
        public LevelPoint Punto;
        public Vector3 Origen;
        public Fase Fase;
        public float Reloj;
        // Cuánto lleva realmente aparecido.
        public float TiempoVisible;
    }

    /// <summary>
    /// Esperando until it shows up, Activo while its time runs, Retirando while it leaves, Retirado
    /// once gone. Retirado entries stay in the list but do not count toward the limit.
    /// </summary>
    private enum Fase { Esperando, Activo, Retirando, Retirado }

    private const float DistanciaMinima = 4f;
    private const float DistanciaMaxima = 12f;
    /// <summary>
    /// Used as the despawn timer of a withdrawn enemy so the director keeps it away.
    /// </summary>
    private const float Nunca = 1e9f;
    private static readonly List<Invocado> invocados = new();
    private static float proximaPermitida;

    /// <summary>
    /// Host only. Returns true only if the game created at least one new enemy parent, and the
    /// cooldown starts only then.
    /// </summary>
    internal static bool Pedir(PlayerAvatar jugador)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) { Avisar("no soy el host: no hago aparecer nada"); return false; }
        if (!SemiFunc.RunIsLevel() || !LevelGenerator.Instance || !LevelGenerator.Instance.Generated || !EnemyDirector.instance)
        { Avisar("fuera de un nivel: no aparece nada"); return false; }
        if (!jugador || jugador.isDisabled) { Avisar("el jugador no está vivo: no aparece nada"); return false; }
        if (Time.time < proximaPermitida) { Avisar($"en espera {proximaPermitida - Time.time:0} s más"); return false; }

        // Contamos los nuestros que siguen en juego.
        int vivos = 0;
        foreach (Invocado i in invocados) if (i.Fase != Fase.Retirado) vivos++;
        // A limit of zero or less means no limit.
        if (Plugin.MaximoALaVez.Value > 0 && vivos >= Plugin.MaximoALaVez.Value)
        { Avisar("ya hay demasiados enemigos invocados a la vez"); return false; }

        EnemySetup enemigo = ElegirEnemigo();
        if (!enemigo) { Avisar("no hay ningún enemigo que elegir en este nivel"); return false; }

        LevelPoint punto = ElegirPunto(jugador.transform.position);
        if (!punto) { Avisar("no encuentro un punto del nivel cerca del jugador"); return false; }

        Transform padres = LevelGenerator.Instance.EnemyParent.transform;
        // Snapshot of the existing parents, inactive ones included, so the ones EnemySpawn creates
        // are found by difference.
        var antes = new HashSet<EnemyParent>(padres.GetComponentsInChildren<EnemyParent>(true));

        LevelGenerator.Instance.EnemySpawn(enemigo, punto.transform.position);

        int nuevos = 0;
        // A group setup can create several parents, and each one is tracked on its own.
        foreach (EnemyParent p in padres.GetComponentsInChildren<EnemyParent>(true))
        {
            if (antes.Contains(p)) continue;
            p.firstSpawnPoint = punto;
            // Cleared so the parent still uses our point on its first appearance.
            p.firstSpawnPointUsed = false;
            if (p.Enemy)
                foreach (PlayerAvatar j in GameDirector.instance.PlayerList)
                    p.Enemy.PlayerAdded(j.photonView.ViewID);
            SinNucleo(p);
            invocados.Add(new Invocado { Padre = p, Punto = punto, Origen = jugador.transform.position,
                                         Fase = Fase.Esperando, Reloj = PlazoParaAparecer });    // plazo para llegar a aparecer
            nuevos++;
        }

        if (nuevos == 0)
        { Avisar($"el juego no creó ningún enemigo para {enemigo.name}"); return false; }

        proximaPermitida = Time.time + Plugin.EsperaEntreApariciones.Value;
        float d = Vector3.Distance(punto.transform.position, jugador.transform.position);
        Avisar($"aparece {enemigo.name} a {d:0} m de {jugador.playerName}");
        return true;
    }

    internal static void Tick()
    {
        if (invocados.Count == 0) return;
        // Runs on every client, so entries whose parent was destroyed are pruned even though only
        // the host drives the phases.
        invocados.RemoveAll(i => !i.Padre);
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnemyDirector.instance) return;

        // Goes backwards because an entry can be removed inside the loop.
        for (int n = invocados.Count - 1; n >= 0; n--)
        {
            Invocado i = invocados[n];
            EnemyParent padre = i.Padre;

            switch (i.Fase)
            {
                case Fase.Esperando:
                    // Mientras el director no lo cuente entre los aparecidos, el plazo no corre.
                    if (!EnemyDirector.instance.enemiesSpawned.Contains(padre)) continue;

                    i.Reloj -= Time.deltaTime;

                    SinNucleo(padre);

                    if (!padre.Spawned)
                    {
                        // Que aparezca en nuestro punto y sin esperar mucho.
                        padre.firstSpawnPoint = i.Punto;
                        padre.firstSpawnPointUsed = false;

                        // Brings the next appearance within half a second without lengthening a
                        // timer that is already shorter.
                        padre.DespawnedTimer = Mathf.Min(padre.DespawnedTimer, RespiroEntreApariciones);
                        i.TiempoVisible = 0f;
                    }
                    else
                        i.TiempoVisible += Time.deltaTime;

                    // Counts as appeared once it has used our point, or after 3 s visible if it
                    // spawned somewhere else.
                    if (padre.Spawned && (padre.firstSpawnPointUsed || i.TiempoVisible > SinPuntoPropio))
                    {
                        // Aparece aquí y se dirige hacia el jugador.
                        float duracion = Plugin.DuracionEnemigo.Value;
                        // Sends enemies to investigate where the player stood at request time,
                        // with radius 15.
                        EnemyDirector.instance.SetInvestigate(i.Origen, 15f, false);
                        // A duration of zero or less leaves the enemy in play and stops tracking
                        // it, so it no longer counts toward the limit.
                        if (duracion <= 0f) { invocados.RemoveAt(n); break; }
                        i.Fase = Fase.Activo;
                        i.Reloj = duracion;
                    }
                    else if (i.Reloj <= 0f)
                    {
                        // The 20 s deadline only ran while the director counted it as spawned.
                        Plugin.Log.LogWarning($"{padre.enemyName} no llegó a aparecer; se retira.");
                        Retirar(i);
                    }
                    break;

                case Fase.Activo:
                    // It left on its own, and Retirado keeps it from coming back.
                    if (!padre.Spawned) { i.Fase = Fase.Retirado; break; }
                    i.Reloj -= Time.deltaTime;
                    if (i.Reloj <= 0f)
                    {
                        Plugin.Log.LogInfo($"Se acabó el tiempo de {padre.enemyName}; se retira.");
                        Retirar(i);
                    }
                    break;

                case Fase.Retirando:
                    if (!padre.Spawned) { i.Fase = Fase.Retirado; break; }
                    i.Reloj -= Time.deltaTime;
                    if (i.Reloj <= 0f)
                    {
                        // No se fue por su cuenta: se quita a palo seco.
                        padre.Despawn();
                        // The forced despawn is retried every 5 s until the enemy is no longer
                        // spawned.
                        i.Reloj = 5f;    // por si no acaba de irse, que no se quede dando vueltas para siempre
                    }
                    break;

                case Fase.Retirado:
                    // If the director brought it back, it is withdrawn again; otherwise the timer
                    // is pinned every frame.
                    if (padre.Spawned) Retirar(i);
                    else padre.DespawnedTimer = Nunca;    // fuera a propósito: que el director no lo vuelva a traer
                    break;
            }
        }
    }

    private const float PlazoParaAparecer = 20f;

    private const float RespiroEntreApariciones = 0.5f;

    // Si no llega a usar su punto, se da por aparecido tras este rato visible.
    private const float SinPuntoPropio = 3f;

    /// <summary>
    /// Setting the spawned timer to zero asks the enemy to leave by itself; after 10 s, Retirando
    /// forces a despawn.
    /// </summary>
    private static void Retirar(Invocado i)
    {
        // Si todavía no está en escena, no hace falta ninguna espera
        if (!i.Padre.Spawned) i.Fase = Fase.Retirado;
        else
        {
            i.Padre.SpawnedTimerSet(0f);
            i.Fase = Fase.Retirando;
            i.Reloj = 10f;
        }
    }

    // De los enemigos del nivel, sin repetir; si no hay ninguno, de las listas por dificultad.
    private static EnemySetup ElegirEnemigo()
    {
        // The difficulty lists are the fallback when the level list leaves nothing usable. Returns
        // null when nothing remains.
        List<EnemySetup> lista = Filtrar(EnemyDirector.instance.enemyList);
        if (lista.Count == 0)
        {
            lista = new List<EnemySetup>();
            lista.AddRange(EnemyDirector.instance.enemiesDifficulty1);
            lista.AddRange(EnemyDirector.instance.enemiesDifficulty2);
            lista.AddRange(EnemyDirector.instance.enemiesDifficulty3);
            lista = Filtrar(lista);
        }
        return lista.Count > 0 ? lista[Random.Range(0, lista.Count)] : null;
    }

    private static List<EnemySetup> Filtrar(List<EnemySetup> lista)
    {
        var validos = new List<EnemySetup>();
        foreach (EnemySetup e in lista)
        {
            if (!e || e.spawnObjects == null || e.spawnObjects.Count == 0 || validos.Contains(e)) continue;
            // Setups with more than one spawn object are groups and need PermitirGrupos.
            if (e.spawnObjects.Count > 1 && !Plugin.PermitirGrupos.Value) continue;
            validos.Add(e);
        }
        return validos;
    }

    // Un punto del nivel, fuera del camión, a una distancia razonable del jugador; si no hay
    // ninguno en ese margen, el más cercano.
    private static LevelPoint ElegirPunto(Vector3 jugador)
    {
        var elegibles = new List<LevelPoint>();
        LevelPoint mejor = null;
        float mejorDistancia = float.MaxValue;

        foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
        {
            // Points in truck rooms are never chosen.
            if (!p || (p.Room && p.Room.Truck)) continue;
            float d = Vector3.Distance(p.transform.position, jugador);
            // Both bounds are inclusive, so a point at exactly 4 m or 12 m qualifies.
            if (d >= DistanciaMinima && d <= DistanciaMaxima)
                elegibles.Add(p);
            if (d < mejorDistancia) { mejorDistancia = d; mejor = p; }
        }
        // Null only if the level has no usable point at all.
        return elegibles.Count > 0 ? elegibles[Random.Range(0, elegibles.Count)] : mejor;
    }

    private static void Avisar(string texto) => Plugin.Log.LogInfo($"Aparición: {texto}");

    /// <summary>
    /// Turns off spawnValuable on the enemy's health, and only when it has one. It runs on every
    /// waiting frame as well as at creation.
    /// </summary>
    private static void SinNucleo(EnemyParent padre)
    {
        if (padre.Enemy && padre.Enemy.HasHealth && padre.Enemy.Health)
            padre.Enemy.Health.spawnValuable = false;
    }
}
