/*
 * Keeps the round's forbidden words and the detections consistent across players over Photon. Each
 * half second, Tick lets the host draw a new list for every newly generated level and publish it,
 * with a round number, in the room properties. Clients copy that list and show it once per round,
 * and the list is then pushed to Reconocedor. Local detections go through DeteccionLocal to the
 * host, which checks the word, asks Aparicion for a summon and broadcasts an announcement that
 * every client displays. Offline, the same steps run locally without events.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PalabraProhibida
{
    /// <summary>
    /// Reparto de las palabras de cada ronda y de las detecciones entre los jugadores.
    /// El anfitrión sortea las palabras, decide las invocaciones y avisa a todos.
    /// </summary>
    internal static class Red
    {
        /// <summary>
        /// Custom event codes. Every payload also starts with Marca, so other events that use the
        /// same codes are ignored.
        /// </summary>
        private const byte EventoDeteccion = 147;
        private const byte EventoAnuncio = 148;
        private const string Marca = "braneza.forbiddenwords";
        /// <summary>
        /// Room properties hold the words joined by '|' plus the round number, so a new host or a
        /// joining client can pick them up.
        /// </summary>
        private const string PropiedadPalabras = "ForbiddenWords.words";
        private const string PropiedadRonda = "ForbiddenWords.round";

        /// <summary>
        /// Next unscaled time at which Tick runs its checks; this spaces them 0.5 s apart.
        /// </summary>
        private static float proximaRevision;
        private static bool suscrito;
        /// <summary>
        /// Host status from the previous check, used to spot the moment this client becomes host.
        /// </summary>
        private static bool eraHost;
        /// <summary>
        /// Instance ID of the LevelGenerator the current list was drawn for; a different ID means a
        /// new level.
        /// </summary>
        private static int nivelSorteado;
        private static int ronda;
        /// <summary>
        /// Round whose list was last shown. It starts at -1 so the first published round is shown.
        /// </summary>
        private static int rondaMostrada = -1;

        /// <summary>
        /// Current words. The same array is kept while the words are unchanged, and it is read by
        /// the event handler and passed to the recogniser.
        /// </summary>
        internal static string[] Activas = Array.Empty<string>();

        internal static void DeteccionLocal(string palabra)
        {
            // The host, or an offline player, resolves the detection at once with its own avatar;
            // actor -1 marks an offline detection.
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            {
                Resolver(PlayerAvatar.instance, PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.ActorNumber : -1, palabra);
                return;
            }
            // Clients only report the word; the host decides whether it counts.
            PhotonNetwork.RaiseEvent(EventoDeteccion, new object[] { Marca, palabra },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        internal static void Tick()
        {
            if (!suscrito)
            {
                // Subscribed lazily on the first tick and never removed.
                PhotonNetwork.NetworkingClient.EventReceived += AlRecibir;
                suscrito = true;
            }
            if (Time.unscaledTime < proximaRevision)
            {
                return;
            }
            // Unscaled time keeps the checks running even when the game's time scale is 0.
            proximaRevision = Time.unscaledTime + 0.5f;

            // A level counts as ready only during a run level that has finished generating.
            bool nivelListo = SemiFunc.RunIsLevel() && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
            bool esHost = !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            Hashtable propiedades = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.CustomProperties : null;

            if (esHost)
            {
                // Recién convertido en anfitrión: se queda con las palabras que ya había en la sala.
                string guardadas = !eraHost && propiedades != null ? propiedades[PropiedadPalabras] as string : null;
                if (guardadas != null)
                {
                    // También entre niveles: la ronda sigue la de la sala.
                    ronda = propiedades[PropiedadRonda] is int rondaGuardada ? rondaGuardada : 0;
                }
                // Words are adopted only once the level is ready. If it is not ready yet, later
                // ticks no longer see eraHost false, so a fresh list is drawn for that level,
                // numbered on from the adopted round.
                if (guardadas != null && nivelListo)
                {
                    Usar(guardadas.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                    // Marks this level as drawn and its round as shown, so the list is neither
                    // redrawn nor shown again.
                    nivelSorteado = LevelGenerator.Instance.GetInstanceID();
                    rondaMostrada = ronda;
                }
                // Runs once per level object: nivelSorteado blocks repeats until LevelGenerator is
                // replaced.
                if (nivelListo && LevelGenerator.Instance.GetInstanceID() != nivelSorteado)
                {
                    nivelSorteado = LevelGenerator.Instance.GetInstanceID();
                    Sortear();
                    if (PhotonNetwork.InRoom)
                    {
                        Hashtable cambios = new Hashtable
                        {
                            { PropiedadPalabras, string.Join("|", Activas) },
                            { PropiedadRonda, ronda }
                        };
                        // Publishing both properties together lets clients detect a new round even
                        // when the same words come out.
                        PhotonNetwork.CurrentRoom.SetCustomProperties(cambios);
                    }
                    rondaMostrada = ronda;
                    Pantalla.MostrarLista(Activas);
                }
            }
            else if (propiedades != null)
            {
                // Clients mirror the room's list on every check, even before the level is ready,
                // so the recogniser already listens for it.
                if (propiedades[PropiedadPalabras] is string palabras)
                {
                    Usar(palabras.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
                    // The list is shown once per round number, and only when the level is ready
                    // and the list is not empty.
                    if (nivelListo && Activas.Length != 0 && propiedades[PropiedadRonda] is int rondaSala && rondaSala != rondaMostrada)
                    {
                        rondaMostrada = rondaSala;
                        Pantalla.MostrarLista(Activas);
                    }
                }
            }
            eraHost = esHost;
            // Called on every check; Reconocedor ignores a list with the same contents.
            Reconocedor.CambiarPalabras(Activas);
        }

        private static void Sortear()
        {
            // For example, StartingWords 2 and WordsPerLevel 1 after 10 completed levels give 12,
            // clamped to MaxWords 8. The clamp always requests at least one word.
            int superados = RunManager.instance != null ? RunManager.instance.levelsCompleted : 0;
            int cuantas = Plugin.PalabrasIniciales.Value + Plugin.PalabrasPorNivel.Value * superados;
            cuantas = Mathf.Clamp(cuantas, 1, Mathf.Max(1, Plugin.MaximoPalabras.Value));

            List<string> bolsa = Listas.Bolsa(Plugin.PalabrasPersonalizadas.Value);
            int total = bolsa.Count;
            // Words the loaded model lacks are removed before drawing; while no model is loaded,
            // Conoce keeps them all.
            bolsa.RemoveAll(p => !Reconocedor.Conoce(p));
            if (bolsa.Count < total)
            {
                Plugin.Log.LogWarning(string.Format("{0} palabra(s) de la lista no existen en el vocabulario del modelo de voz y se ignoran.", total - bolsa.Count));
            }
            Activas = Listas.Sortear(bolsa, cuantas);
            // Incremented once per draw; clients compare it with rondaMostrada to decide whether
            // to show the list.
            ronda++;
            Plugin.Log.LogInfo(string.Format("Ronda {0} (niveles superados: {1}): {2}", ronda, superados, string.Join(", ", Activas)));
        }

        /// <summary>
        /// Keeps the existing array when the contents match, so Activas is replaced only on a real
        /// change.
        /// </summary>
        private static void Usar(string[] palabras)
        {
            if (palabras.Length == Activas.Length)
            {
                bool iguales = true;
                for (int i = 0; i < palabras.Length && iguales; i++)
                {
                    iguales = palabras[i] == Activas[i];
                }
                if (iguales)
                {
                    return;
                }
            }
            Activas = palabras;
        }

        private static void AlRecibir(EventData evento)
        {
            if (evento.Code != EventoDeteccion && evento.Code != EventoAnuncio)
            {
                return;
            }
            // Payloads without Marca as their first element come from other code and are ignored.
            if (!(evento.CustomData is object[] datos) || datos.Length < 2 || !(datos[0] is string marca) || marca != Marca)
            {
                return;
            }
            if (evento.Code == EventoDeteccion)
            {
                // Only the master client acts on detections, and only for a word in its current
                // list, so reports of words no longer listed are dropped.
                if (PhotonNetwork.IsMasterClient && datos[1] is string palabra && Array.IndexOf(Activas, palabra) >= 0)
                {
                    Resolver(BuscarJugador(evento.Sender), evento.Sender, palabra);
                }
            }
            else if (datos.Length >= 3 && datos[1] is int actor && datos[2] is string dicha &&
                     PhotonNetwork.MasterClient != null && evento.Sender == PhotonNetwork.MasterClient.ActorNumber)
            {
                // Announcements are accepted only when the sender is the current master client.
                Anunciar(BuscarJugador(actor), dicha);
            }
        }

        private static void Resolver(PlayerAvatar jugador, int actor, string palabra)
        {
            // Aparicion.Pedir decides whether this detection summons anything; when it returns
            // false, nothing is announced.
            if (!Aparicion.Pedir(jugador))
            {
                return;
            }
            if (PhotonNetwork.InRoom)
            {
                // ReceiverGroup.All includes the sender, so the host shows its own announcement
                // through AlRecibir like every other player.
                PhotonNetwork.RaiseEvent(EventoAnuncio, new object[] { Marca, actor, palabra },
                    new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                return;
            }
            Anunciar(jugador, palabra);
        }

        private static void Anunciar(PlayerAvatar jugador, string palabra)
        {
            // When no avatar was found, the name from Listas.Alguien is shown instead.
            Pantalla.MostrarDicha(jugador != null ? jugador.playerName : Listas.Alguien(Plugin.Ingles), palabra);
        }

        /// <summary>
        /// Returns the avatar whose PhotonView is owned by the given actor, or null when none
        /// matches or GameDirector is missing.
        /// </summary>
        private static PlayerAvatar BuscarJugador(int actor)
        {
            if (GameDirector.instance == null)
            {
                return null;
            }
            foreach (PlayerAvatar jugador in GameDirector.instance.PlayerList)
            {
                if (jugador != null && jugador.photonView != null && jugador.photonView.OwnerActorNr == actor)
                {
                    return jugador;
                }
            }
            return null;
        }
    }
}
