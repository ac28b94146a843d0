/*
 * Builds the pool of forbidden words and draws from it without repeats. Bolsa splits the custom
 * text on commas, semicolons or newlines and, only if that yields nothing, splits the built-in
 * list on spaces. Sortear then picks from a copy of that pool, and the last three methods give
 * fixed labels in English or Spanish.
 */
using System;
using System.Collections.Generic;

namespace PalabraProhibida;

// Las listas de palabras: las personalizadas o, si no hay, las de fábrica, y el sorteo sin repetir.
internal static class Listas
{
    private const string DeFabrica =
        "monster careful help running cart money dead door wait truck pistol enemy head extraction shop upgrade " +
        "health heavy quickly slowly quiet hiding upstairs downstairs left right behind forward danger " +
        "relax clown duck robot hunter ghost bomb grenade flashlight map exit entrance hallway room stairs kitchen " +
        "vase diamond valuable fragile broken drop grab throw push lift revive heal energy battery crystal " +
        "sword hammer sorry thanks buddy brother dude damn really never always maybe problem please okay inside outside";

    internal static List<string> Bolsa(string personalizadas)
    {
        var salida = Partir(personalizadas, ',', ';', '\n');
        // An empty or unusable custom text falls back here, so the pool is empty only if the
        // built-in list were also empty.
        if (salida.Count == 0) salida = Partir(DeFabrica, ' ');
        return salida;
    }

    // Las que salieron, sin repetir; si la bolsa no alcanza, salen menos.
    internal static string[] Sortear(List<string> bolsa, int cuantas)
    {
        // Working on a copy leaves the caller's pool intact, so it can be drawn from again.
        var restantes = new List<string>(bolsa);
        var salida = new List<string>();
        while (salida.Count < cuantas && restantes.Count > 0)
        {
            int i = UnityEngine.Random.Range(0, restantes.Count);
            salida.Add(restantes[i]);
            // Removing the picked entry is what prevents repeats. If cuantas is zero or negative,
            // the result is empty.
            restantes.RemoveAt(i);
        }
        return salida.ToArray();
    }

    private static List<string> Partir(string texto, params char[] separadores)
    {
        var salida = new List<string>();
        foreach (string t in texto.Split(separadores, StringSplitOptions.RemoveEmptyEntries))
        {
            string limpia = t.Trim().ToLowerInvariant();
            // Entries are lowercased, and those containing a space or '|' are dropped, as are
            // duplicates. For example, "Door; door ,big cat" gives only "door".
            if (limpia.Length > 0 && limpia.IndexOf(' ') < 0 && limpia.IndexOf('|') < 0 && !salida.Contains(limpia))
                salida.Add(limpia);
        }
        return salida;
    }

    internal static string TituloLista(bool ingles) => ingles ? "FORBIDDEN WORDS" : "PALABRAS PROHIBIDAS";
    internal static string Dijo(bool ingles) => ingles ? "SAID" : "DIJO";
    internal static string Alguien(bool ingles) => ingles ? "SOMEONE" : "ALGUIEN";
}
