/*
 * Contracts for a migration source: open and close it, read its structure and row counts, and open
 * per-table record readers.
 */
namespace VistaDBStructure
{
    public interface IMigrationTableReader
    {
        object[] GetRecord(TableStructure tblStruct);
        void Close();
    }


    public interface IMigrationDatabaseReader
    {
        void OpenDatabase();
        void CloseDatabase();

        IMigrationTableReader OpenTable(string tableName);

        DatabaseStructure GetDatabaseStructure();

        long GetTableRowCount(string tableName);

    }

}
