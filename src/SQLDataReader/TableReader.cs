using System.Data.SqlClient;
using System.Data.OleDb;

namespace SQLDataReader
{
}
