/*
 * Recognition modes: free dictation, or a grammar limited to the forbidden words.
 */
namespace PalabraProhibida
{
    internal enum Modo
    {
        Strict = 0,
        Sensitive = 1,
    }
}
