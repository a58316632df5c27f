/*
 * Interface with the same SerializeToJson signature as AtomicSerializer.
 */
using Newtonsoft.Json;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IAtomicSerializer
    {
        void SerializeToJson(string filePath, object objectToSerialize);
    }
}
