using Pridavex.SB.VSAInterop.MachineList;

namespace SOLMEZA.WebLib.VSAInteropWrapper
{
    /// <summary>
    /// Tables are addressed by name, so DropTable needs the name given to GenerateFilteredTable.
    /// </summary>
    public interface IFilteredTableGenerator
    {
        /// <summary>
        /// Create the table
        /// </summary>
        /// <param name="pagerOptions"></param>
        /// <param name="tableName"></param>
        void GenerateFilteredTable(PagerOptions pagerOptions, string tableName);
        /// <summary>
        /// drop the table
        /// </summary>
        void DropTable(string tableName);
    }
}
