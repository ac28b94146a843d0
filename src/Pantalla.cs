/*
 * Shows a full-width overlay band with either the word someone said or the list of forbidden
 * words. MostrarDicha and MostrarLista only store text and time windows. Tick must run every
 * frame: it decides what to show, builds the canvas lazily and animates scale, shake, colour and
 * fade. All times use Time.unscaledTime, so time scaling does not stretch them.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PalabraProhibida;

// Banda de avisos en pantalla: se enciende con la palabra dicha o con la lista y se
// apaga sola. Va colgada en DontDestroyOnLoad.
internal static class Pantalla
{
    private const int PalabrasPorLinea = 4;
    private const float SegundosDicha = 4.5f;

    private enum Tipo { Nada, Dicha, Lista }

    private static GameObject raiz;
    private static TextMeshProUGUI texto;
    private static Image banda;
    private static Image destello;
    private static Tipo mostrando = Tipo.Nada;
    private static string textoDicha = "";
    private static string textoLista = "";
    private static float inicio;

    // La de la palabra siempre gana a la de la lista: conviven en el mismo sitio.
    private static float listaDesde = float.MaxValue;
    /// <summary>
    /// A value of float.MaxValue means no window is scheduled, because "ahora &gt;= listaDesde" can
    /// never be true.
    /// </summary>
    private static float listaHasta = float.MaxValue;
    private static float dichaDesde;
    private static float dichaHasta;
    /// <summary>
    /// Set by MostrarLista. Tick turns it into a real window only once the game is in its Main
    /// state and the level loading animation has finished.
    /// </summary>
    private static bool listaPendiente;

    internal static void MostrarDicha(string nombre, string palabra)
    {
        string dijo = Listas.Dijo(Plugin.Ingles);

        // El quién va con tamaño menor; lo que se lee de lejos es la palabra.
        textoDicha =
            $"<size=45%>{nombre.ToUpperInvariant()} {dijo}</size>\n" +
            $"\"{palabra.ToUpperInvariant()}\"";

        dichaDesde = Time.unscaledTime;
        dichaHasta = dichaDesde + SegundosDicha;
        // Resetting this makes Tick treat the word as new, even if another word is still on
        // screen, so its text, start time and size are refreshed.
        mostrando = Tipo.Nada;

        if (CameraGlitch.Instance) CameraGlitch.Instance.PlayLong();
        if (GameDirector.instance) SemiFunc.CameraShake(5f, 0.8f);
    }

    internal static void MostrarLista(string[] palabras)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append($"<size=45%><color=#FF8A00>{Listas.TituloLista(Plugin.Ingles)}</color></size>");
        for (int i = 0; i < palabras.Length; i++)
        {
            // Every fourth word starts a new line. For example, six words give a line of four and
            // a line of two under the title.
            sb.Append(i % PalabrasPorLinea == 0 ? "\n" : "  ·  ");
            sb.Append(palabras[i].ToUpperInvariant());
        }
        textoLista = sb.ToString();

        listaPendiente = true;
        // Clears any earlier window so an old list cannot show before Tick schedules the new one.
        listaDesde = float.MaxValue;
        listaHasta = float.MaxValue;
    }

    internal static void Tick()
    {
        float ahora = Time.unscaledTime;

        // Solo aparece en partida y con la escena ya cargada.
        if (listaPendiente && GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main)
        {
            bool subiendo = LoadingUI.instance && !LoadingUI.instance.levelAnimationCompleted;
            if (!subiendo)
            {
                listaPendiente = false;
                listaDesde = ahora + 1.5f;    // deja que pase un momento tras entrar al nivel
                listaHasta = listaDesde + Plugin.SegundosLista.Value;
            }
        }

        Tipo elegido = Tipo.Nada;
        float hasta = 0f;
        // The word is checked first, so it hides the list while its window is open.
        if (ahora < dichaHasta) { elegido = Tipo.Dicha; hasta = dichaHasta; }
        else if (ahora >= listaDesde && ahora < listaHasta) { elegido = Tipo.Lista; hasta = listaHasta; }

        if (elegido == Tipo.Nada)
        {
            mostrando = Tipo.Nada;
            if (raiz && raiz.activeSelf) raiz.SetActive(false);
            return;
        }

        Crear();
        // Bails out if any part of the overlay has been destroyed since it was created.
        if (!raiz || !texto || !banda || !destello) return;

        if (elegido != mostrando)
        {
            mostrando = elegido;
            // A said word animates from the moment it was said. A list animates from its first
            // shown frame.
            inicio = elegido == Tipo.Dicha ? dichaDesde : ahora;
            texto.text = elegido == Tipo.Dicha ? textoDicha : textoLista;
            texto.fontSizeMax = elegido == Tipo.Dicha ? 190f : 120f;
            raiz.SetActive(true);
            if (elegido == Tipo.Lista && CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
        }

        // La misma fuente que usan los mensajes grandes del juego.
        if (BigMessageUI.instance && BigMessageUI.instance.Text && texto.font != BigMessageUI.instance.Text.font)
            texto.font = BigMessageUI.instance.Text.font;

        bool esDicha = elegido == Tipo.Dicha;
        float t = ahora - inicio;
        float duracionGolpe = esDicha ? 0.45f : 0.3f;
        // golpe falls from 1 to 0 over the hit time and is then squared. For a said word at
        // t=0.225 s, this gives 0.5², which is 0.25, so the scale is 1+1.6·0.25 = 1.4.
        float golpe = Mathf.Clamp01(1f - t / duracionGolpe);
        golpe *= golpe;
        // Fades in over 0.08 s and out over the last 0.5 s. Taking the lower of the two means 0.25
        // s before the end gives an alpha of 0.5.
        float fundido = Mathf.Min(Mathf.Clamp01(t / 0.08f), Mathf.Clamp01((hasta - ahora) / 0.5f));

        // El golpe: arranca grande, baja solo y sacude un rato
        RectTransform rt = texto.rectTransform;
        // En la lista el golpe es discreto: 40% por encima al entrar y la sacudida leve,
        // en vez del 160% de la palabra dicha.
        rt.localScale = Vector3.one * (1f + (esDicha ? 1.6f : 0.4f) * golpe);
        // A new random offset is used each frame. A said word keeps a 2.5-unit jitter after the
        // hit ends, while the list settles.
        rt.anchoredPosition = UnityEngine.Random.insideUnitCircle *
            ((esDicha ? 30f : 8f) * golpe + (esDicha ? 2.5f : 0f));

        Color c;
        if (esDicha)
        {
            // Oscillates between two reds at 14 rad/s, about 2.2 times per second.
            float parpadeo = 0.5f + 0.5f * Mathf.Sin(t * 14f);
            c = Color.Lerp(Color.Lerp(new Color(1f, 0.05f, 0.05f), new Color(1f, 0.4f, 0.25f), parpadeo),
                           Color.white, golpe);
        }
        else
            c = Color.Lerp(Color.white, new Color(1f, 0.54f, 0f), golpe);
        c.a = fundido;
        texto.color = c;

        banda.color = new Color(0f, 0f, 0f, 0.6f * fundido);
        // The red full-screen flash is used only for a said word and fades out within 0.7 s.
        destello.color = new Color(0.9f, 0f, 0f, esDicha
            ? 0.55f * Mathf.Clamp01(1f - t / 0.7f) : 0f);
    }

    private static void Crear()
    {
        if (raiz) return;

        raiz = new GameObject("ForbiddenWords Pantalla");
        UnityEngine.Object.DontDestroyOnLoad(raiz);
        raiz.hideFlags = HideFlags.HideAndDontSave;
        Canvas canvas = raiz.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 30001;    // por encima de los overlays de la cámara
        CanvasScaler escala = raiz.AddComponent<CanvasScaler>();
        escala.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        escala.referenceResolution = new Vector2(1920, 1080);
        escala.matchWidthOrHeight = 0.5f;

        // Children draw in creation order, so the flash sits behind the band and the band behind
        // the text.
        destello = NuevaImagen("Destello");
        destello.rectTransform.anchorMin = Vector2.zero;
        destello.rectTransform.anchorMax = Vector2.one;
        destello.rectTransform.sizeDelta = Vector2.zero;

        banda = NuevaImagen("Banda");
        banda.rectTransform.anchorMin = new Vector2(0f, 0.6f);
        banda.rectTransform.anchorMax = new Vector2(1f, 0.6f);
        banda.rectTransform.sizeDelta = new Vector2(0f, 330f);

        var textoObj = new GameObject("Texto");
        textoObj.transform.SetParent(raiz.transform, false);
        texto = textoObj.AddComponent<TextMeshProUGUI>();
        texto.alignment = TextAlignmentOptions.Center;
        texto.raycastTarget = false;
        texto.fontStyle = FontStyles.Bold;
        texto.richText = true;
        texto.enableAutoSizing = true;
        texto.fontSizeMin = 30;
        texto.fontSizeMax = 120;
        texto.lineSpacing = -10;
        texto.rectTransform.anchorMin = new Vector2(0.5f, 0.6f);
        texto.rectTransform.anchorMax = new Vector2(0.5f, 0.6f);
        texto.rectTransform.sizeDelta = new Vector2(1750f, 310f);

        raiz.SetActive(false);
    }

    private static Image NuevaImagen(string nombre)
    {
        var obj = new GameObject(nombre);
        obj.transform.SetParent(raiz.transform, false);
        var img = obj.AddComponent<Image>();
        img.raycastTarget = false;
        img.color = Color.clear;
        return img;
    }
}
