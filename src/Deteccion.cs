/*
 * One detected forbidden word, with text describing how it was heard.
 */
namespace PalabraProhibida
{
    internal struct Deteccion
    {
        public string Palabra;
        public string Origen;
    }
}
