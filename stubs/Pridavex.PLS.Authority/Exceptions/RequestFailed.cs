// Stands in for Pridavex.PLS.Authority.Exceptions.RequestFailed: a licence server request that was refused or not answered.
using System;

namespace Pridavex.PLS.Authority.Exceptions
{
    public class RequestFailed : Exception
    {
        public RequestFailed(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
