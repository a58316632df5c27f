using Valtania.DB.SQL;
using Pridavex.SB.VSAInterop.Scheduler;
using Pridavex.SB.VSAInterop.Agent;
using System;
using Pridavex.SB.VSAInterop.Admin;
using Valtania.DB;
using Valtania.MessageExchange;
namespace SOLMEZA.WebLib
{
    /// <summary>
    /// all object that are created by the factory should have a default constructor
    /// </summary>
    public interface IFactoryObject
    {
        /// <summary>
        /// Load takes no arguments, so Guid must be set before calling it.
        /// </summary>
        Guid Guid { get; set; }
        void Load();
    }
}
