/*
 * Taps the local player's outgoing voice for speech recognition. A Harmony postfix on
 * PlayerVoiceChat.PhotonVoiceCreated acts only for the player's own view and attaches an Oido as a
 * post-processor of the float or short voice. Oido averages each interleaved frame into one 16-bit
 * sample and passes it to Reconocedor.Alimentar with the voice's sampling rate.
 */
using System;
using Photon.Voice;
using HarmonyLib;

namespace PalabraProhibida;

// El reconocedor va de cara al micro: se engancha a la voz local y pasa al reconocedor
// el audio mezclado a un solo canal.
internal sealed class Oido : IProcessor<float>, IProcessor<short>
{
    private readonly int frecuencia;
    private readonly int canales;

    internal Oido(int frecuencia, int canales)
    {
        this.frecuencia = frecuencia;
        // Clamping to at least 1 keeps the divisions below from dividing by zero.
        this.canales = Math.Max(1, canales);
    }

    public float[] Process(float[] buf)
    {
        // Integer division drops an incomplete trailing frame, so 1001 floats at 2 channels give
        // 500 samples.
        short[] muestras = new short[buf.Length / canales];
        for (int i = 0; i < muestras.Length; i++)
        {
            float media = 0f;
            for (int c = 0; c < canales; c++) media += buf[i * canales + c];
            // The clamp keeps the short cast in range, so 1.2 becomes 32767 instead of wrapping.
            float v = Math.Max(-1f, Math.Min(1f, media / canales));
            muestras[i] = (short)(v * short.MaxValue);
        }
        Reconocedor.Alimentar(muestras, frecuencia);
        // The buffer is returned untouched, so the voice that is sent on does not change.
        return buf;
    }

    public short[] Process(short[] buf)
    {
        short[] muestras = new short[buf.Length / canales];
        for (int i = 0; i < muestras.Length; i++)
        {
            // Summing in an int avoids short overflow when several channels are added.
            int media = 0;
            for (int c = 0; c < canales; c++) media += buf[i * canales + c];
            muestras[i] = (short)(media / canales);
        }
        Reconocedor.Alimentar(muestras, frecuencia);
        return buf;
    }

    public void Dispose() { }
}

[HarmonyPatch(typeof(PlayerVoiceChat), "PhotonVoiceCreated")]
internal static class PlayerVoiceChatPatch
{
    private static void Postfix(PlayerVoiceChat __instance)
    {
        // Only the local player's voice is listened to, never remote players.
        if (!__instance.photonView.IsMine) return;

        LocalVoice voz = __instance.localVoice;
        if (voz == null) return;

        var escuchador = new Oido(voz.Info.SamplingRate, voz.Info.Channels);

        // La cadena de procesos depende del tipo de datos de la voz: float o short.
        if (voz is LocalVoiceAudioFloat flotante)
            flotante.AddPostProcessor(escuchador);
        else if (voz is LocalVoiceAudioShort corto)
            corto.AddPostProcessor(escuchador);
        else
        {
            Plugin.Log.LogWarning($"Tipo de voz inesperado: {voz.GetType().Name}");
            return;
        }

        Plugin.Log.LogInfo($"Oído enganchado a la voz local: {voz.Info.SamplingRate} Hz, {voz.Info.Channels} canal(es), {voz.GetType().Name}");
    }
}
