/*
 * Name and details pair for an error; both default to null.
 */
namespace SOLMEZA.WebLib
{
    public struct SolmezaError
    {
        public string Name;

        public string Details;
    }
}
