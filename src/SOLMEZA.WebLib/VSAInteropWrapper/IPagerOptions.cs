/*
 * Supplies the default PagerOptions for machine list queries.
 */
using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    public interface IPagerOptions
    {
        PagerOptions GetDefaultPagerOptions();
    }
}
