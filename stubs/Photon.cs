// Stand-in for Photon (PUN 2, Realtime, Voice): one room inside this process. Events come back in
// the next frame; what would go to other players is printed.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>A missing key reads null, as in Photon.</summary>
        public new object this[object key] { get => TryGetValue(key, out object v) ? v : null; set => base[key] = value; }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions { public static readonly SendOptions SendReliable = new SendOptions(); }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber;
        public string NickName;
    }

    public class Room
    {
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// In this stub the keys go into CustomProperties at once, are printed, and the call always
        /// returns true. Photon instead sends them through the server, can return false, and
        /// removes a key whose new value is null rather than storing the null.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (KeyValuePair<object, object> p in propertiesToSet) CustomProperties[p.Key] = p.Value;
            Console.WriteLine("[Photon] propiedades de la sala: " + string.Join(", ", propertiesToSet));
            return true;
        }
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions { public ReceiverGroup Receivers; }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Emitir(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<Player> jugadores = new List<Player>();
        private static readonly Queue<EventData> pendientes = new Queue<EventData>();
        private static Player local = new Player { ActorNumber = 1 }, master;
        private static Room sala;

        public static bool InRoom => sala != null;
        public static bool IsMasterClient => InRoom && master == local;
        public static Player LocalPlayer => local;
        public static Player MasterClient => InRoom ? master : null;
        public static Room CurrentRoom => sala;
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>
        /// Here only the local player receives the event, queued for the next frame. Other players
        /// are just printed, and sendOptions is ignored. Photon delivers to every player in the
        /// chosen group through the server.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup a = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            foreach (Player p in jugadores)
            {
                if (!(a == ReceiverGroup.All || (a == ReceiverGroup.Others && p != local) || (a == ReceiverGroup.MasterClient && p == master))) continue;
                if (p == local) Encolar(local.ActorNumber, eventCode, eventContent);
                else Console.WriteLine($"[Photon] evento {eventCode} → actor {p.ActorNumber} ({(p == master ? "master" : p.NickName)}): " +
                                       (eventContent is object[] v ? string.Join(", ", v) : eventContent));
            }
            return true;
        }

        /// <summary>Hosts a fresh room: the local player is actor 1 and master.</summary>
        public static void Alojar() { Empezar(1); master = local; }

        /// <summary>Joins a fresh room as a client of a remote master.</summary>
        public static void Unirse(int actorLocal, int actorMaster) { Empezar(actorLocal); master = AgregarJugador(actorMaster, "HOST"); }

        /// <summary>Adds a remote player to the room (or renames the one with that actor).</summary>
        public static Player AgregarJugador(int actor, string nombre)
        {
            Player p = jugadores.Find(j => j.ActorNumber == actor);
            if (p == null) jugadores.Add(p = new Player { ActorNumber = actor });
            p.NickName = nombre;
            return p;
        }

        /// <summary>An event from a remote actor, handed on in the next frame.</summary>
        public static void RecibirDe(int actor, byte codigo, object datos) => Encolar(actor, codigo, datos);

        /// <summary>The local player becomes the room's master.</summary>
        public static void PasarMaster() => master = local;

        private static void Empezar(int actor)
        {
            jugadores.Clear();
            pendientes.Clear();
            local = new Player { ActorNumber = actor, NickName = local.NickName };
            master = null;
            sala = new Room();
            jugadores.Add(local);
        }

        // Como por la red: llega una copia.
        private static void Encolar(int actor, byte codigo, object datos) =>
            pendientes.Enqueue(new EventData { Code = codigo, CustomData = datos is object[] v ? v.Clone() : datos, Sender = actor });

        /// <summary>Hands on what was queued before this frame (from Bucle.Fotograma).</summary>
        internal static void Repartir()
        {
            for (int n = pendientes.Count; n > 0; n--)
            {
                EventData e = pendientes.Dequeue();
                try { NetworkingClient.Emitir(e); }
                catch (Exception ex) { Console.Error.WriteLine($"[Photon] evento {e.Code}: {ex}"); }
            }
        }
    }

    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID, OwnerActorNr;
        /// <summary>
        /// Here an object with OwnerActorNr 0 is never mine. In PUN 2 the master client controls
        /// such room objects and sees IsMine as true.
        /// </summary>
        public bool IsMine => OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
    }
}

namespace Photon.Voice
{
    public interface IProcessor<T> : IDisposable { T[] Process(T[] buf); }

    public struct VoiceInfo { public int SamplingRate, Channels; }

    public class LocalVoice { public VoiceInfo Info; }

    public class LocalVoiceAudio<T> : LocalVoice
    {
        private readonly List<IProcessor<T>> procesos = new List<IProcessor<T>>();
        public void AddPostProcessor(params IProcessor<T>[] processors) => procesos.AddRange(processors);

        /// <summary>Pushes one microphone frame through the processors in order.</summary>
        public void Hablar(T[] trama)
        {
            foreach (IProcessor<T> p in procesos) trama = p.Process(trama);
        }
    }

    public class LocalVoiceAudioFloat : LocalVoiceAudio<float> { }

    public class LocalVoiceAudioShort : LocalVoiceAudio<short> { }
}
