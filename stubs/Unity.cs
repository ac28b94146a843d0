// Stand-in for Unity (UnityEngine, UnityEngine.UI, TextMeshPro): objects, components, the frame
// loop and the UI types the plugin touches. Nothing is drawn; Bucle runs the frames.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;

namespace UnityEngine
{
    public class Object
    {
        private static int ultimoId;
        private readonly int id = ++ultimoId;
        internal bool destruido;

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags;
        public int GetInstanceID() => id;

        // Como en Unity: un objeto destruido vale null y false.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destruido;
        /// <summary>
        /// Two distinct destroyed objects compare equal here, since both read as false; Unity
        /// compares two non-null references by instance ID, so they stay unequal.
        /// </summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (!a && !b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
        public override int GetHashCode() => id;

        // Al momento; un Component, con su GameObject.
        public static void Destroy(Object obj) { if (Objeto(obj) is GameObject g) g.Destruir(); else if (obj is Object o) o.destruido = true; }
        public static void DontDestroyOnLoad(Object target) { if (Objeto(target) is GameObject g) g.conservar = true; }
        /// <summary>
        /// Through this, Destroy of a component destroys its whole GameObject at once; Unity
        /// removes only that component, and only after the current frame's updates.
        /// </summary>
        private static GameObject Objeto(Object o) => o as GameObject ?? (o as Component)?.gameObject;
    }

    public sealed class GameObject : Object
    {
        // Los vivos, en el orden de los Update.
        internal static readonly List<GameObject> todos = new List<GameObject>();
        internal readonly List<Component> componentes = new List<Component>();
        internal bool conservar;
        private bool muriendo;

        /// <summary>
        /// Every object gets a RectTransform rather than Unity's plain Transform, so casting any
        /// transform to RectTransform, as Graphic.rectTransform does, always succeeds here.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            todos.Add(this);
            componentes.Add(transform = new RectTransform { gameObject = this });
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also runs OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // Awake runs here even on an inactive object, and OnEnable and Start never run; Unity
            // holds Awake back until the object is first active and calls OnEnable and Start as
            // well.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            componentes.Add(c);
            (c as MonoBehaviour)?.Llamar(0);
            return c;
        }

        internal void Destruir()
        {
            if (muriendo) return;
            muriendo = true;
            foreach (Transform hijo in transform.hijos.ToArray()) hijo.gameObject.Destruir();
            foreach (Component c in componentes) (c as MonoBehaviour)?.Llamar(2);
            foreach (Component c in componentes) c.destruido = true;
            destruido = true;
            transform.SetParent(null, true);
            todos.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var lista = new List<T>();
            transform.Juntar(lista, includeInactive);
            return lista.ToArray();
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        private static readonly string[] nombres = { "Awake", "Update", "OnDestroy" };
        private static readonly Dictionary<Type, MethodInfo[]> metodos = new Dictionary<Type, MethodInfo[]>();

        // Awake (0), Update (1) u OnDestroy (2), si lo declara; un error se registra como en Unity.
        internal void Llamar(int cual)
        {
            Type tipo = GetType();
            if (!metodos.TryGetValue(tipo, out MethodInfo[] m)) metodos[tipo] = m = Array.ConvertAll(nombres, n => Buscar(tipo, n));
            try { m[cual]?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[Unity] {tipo.Name}.{nombres[cual]}: {e.InnerException}"); }
        }

        // El más derivado, aunque sea privado de una clase base.
        private static MethodInfo Buscar(Type t, string nombre)
        {
            const BindingFlags todas = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != typeof(MonoBehaviour); t = t.BaseType)
                if (t.GetMethod(nombre, todas, null, Type.EmptyTypes, null) is MethodInfo m) return m;
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> hijos = new List<Transform>();

        // Sin jerarquía de posiciones: cada uno guarda la suya.
        public Vector3 position, localScale = Vector3.one;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and the stored position never changes; in Unity, false
        /// keeps the local position instead, so the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.hijos.Remove(this);
            (parent = p)?.hijos.Add(this);
        }

        internal void Juntar<T>(List<T> lista, bool inactivos)
        {
            if (!inactivos && !gameObject.activeInHierarchy) return;
            foreach (Component c in gameObject.componentes) if (c is T t) lista.Add(t);
            foreach (Transform h in hijos) h.Juntar(lista, inactivos);
        }
    }

    public class RectTransform : Transform { public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition; }

    public class ScriptableObject : Object { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public enum RenderMode { ScreenSpaceOverlay }

    [Flags] public enum HideFlags { HideAndDontSave = 61 }

    /// <summary>The game's frame loop, run by hand by the example and the tests.</summary>
    public static class Bucle
    {
        /// <summary>One frame: advances Time by dt, hands pending Photon events on, runs every Update.</summary>
        public static void Fotograma(float dt)
        {
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt;
            PhotonNetwork.Repartir();
            // Sobre una foto: los Update pueden crear y destruir objetos.
            foreach (MonoBehaviour m in Todos<MonoBehaviour>(false))
                if (m && m.enabled && m.gameObject.activeInHierarchy) m.Llamar(1);
        }

        /// <summary>New scene: destroys every object not kept by DontDestroyOnLoad.</summary>
        public static void CambiarEscena() => Destruir(false);

        /// <summary>Quits: destroys every object, so every OnDestroy runs.</summary>
        public static void Salir() => Destruir(true);

        /// <summary>Every T on an active object, e.g. the texts on screen.</summary>
        public static List<T> Buscar<T>() where T : Component => Todos<T>(true);

        private static List<T> Todos<T>(bool soloActivos)
        {
            var lista = new List<T>();
            foreach (GameObject g in GameObject.todos)
                if (!soloActivos || g.activeInHierarchy)
                    foreach (Component c in g.componentes) if (c is T t) lista.Add(t);
            return lista;
        }

        private static void Destruir(bool todo)
        {
            foreach (GameObject g in GameObject.todos.ToArray())
                if (g && g.transform.parent == null && (todo || !g.conservar)) g.Destruir();
        }
    }

    public static class Time { public static float time, unscaledTime, deltaTime; }

    public static class Random
    {
        private static readonly System.Random azar = new System.Random();

        public static int Range(int min, int max) => max > min ? azar.Next(min, max) : min;
        /// <summary>
        /// The maximum is never returned here, since NextDouble stays below 1; Unity's float Range
        /// includes both ends.
        /// </summary>
        public static float Range(float min, float max) => min + (float)azar.NextDouble() * (max - min);

        public static Vector2 insideUnitCircle => Circulo(azar.NextDouble() * 2 * Math.PI, Math.Sqrt(azar.NextDouble()));
        private static Vector2 Circulo(double a, double r) => new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public class TextMeshProUGUI : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSizeMin, fontSizeMax, lineSpacing;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool richText = true, enableAutoSizing;
    }

    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { Center = 514 }

    [Flags] public enum FontStyles { Bold = 1 }
}
