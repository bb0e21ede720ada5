/*
 * Reads the schema and rows of a SQL Server database over one shared SqlConnection.
 * GetDatabaseStructure lists user tables and views, then calls GetTableStructure for each table.
 * That method gathers columns, indexes, foreign keys, check constraints and descriptions through
 * system procedures and fn_listextendedproperty. The helpers open and close the connection
 * themselves, so the order of their calls decides whether it is open when each query runs.
 * OpenDatabase and OpenTable then stream rows through SQLTableReader; most helpers turn errors
 * into null or 0.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

using System.Collections;

using VistaDB;
using VistaDBStructure;
using DataMigrationWizard;

namespace SQLDataReader
{
	public class SQLReader : IMigrationDatabaseReader
	{
        #region Construction section

		/// <summary>
		/// Progress share given to the table list; views take the next 10 points and per-table
		/// schemas take the remaining 80.
		/// </summary>
		private const int    QueryTimePart = 10;
		
		public SQLReader(string connStr,bool removeOLEHeaders,ThreadCallBack callBack)
		{
			this.callBack = callBack;
			conn = new SqlConnection(connStr);
			removeHeaders = removeOLEHeaders;
		}
		#endregion 

        #region Private members
        
        // removes OLE object headers from bitmap data
        private bool removeHeaders;
        private ThreadCallBack callBack;
        private SqlConnection conn;

        #endregion

        #region Database procedure

		/// <summary>
		/// Must run before OpenTable or GetTableRowCount. GetDatabaseStructure calls Open itself,
		/// which fails on an already open connection, so it has to run while the connection is
		/// closed.
		/// </summary>
		public void OpenDatabase()
		{
			conn.Open();
		}

		public void CloseDatabase()
		{
			conn.Close();
		}
        #endregion

        #region Table procedures

      
		/// <summary>
		/// SELECT * returns fields in table order, which SQLTableReader matches to structure
		/// columns by position. Unless the connection string enables MARS, the open reader blocks
		/// other commands on the connection until it is closed. Any failure gives null.
		/// </summary>
		public IMigrationTableReader OpenTable(string tableName)
		{
			try
			{
				SqlCommand command = new SqlCommand("SELECT * FROM " + tableName,conn);
				SqlDataReader dr = command.ExecuteReader();
				return new SQLTableReader(dr,removeHeaders);
			}
			catch
			{
				return null;
			}
		}
		
		/// <summary>
		/// Returns COUNT(*) as a long, or 0 when the query fails.
		/// </summary>
		public long GetTableRowCount(string tblName)
		{
			try
			{
				SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM " + tblName,conn);
				command.Parameters.Add(new SqlParameter("@tableName",tblName));
				object val = command.ExecuteScalar();			
				return Convert.ToInt64(val);
			}
			catch
			{
					return 0;
			}
		}
        #endregion

        #region Structure operation

        /// <summary>
        /// sp_indexes_rowset returns one row per index column. The loop takes the first remaining
        /// row and moves every later row with the same INDEX_NAME into its expression, so each
        /// index is emitted once. Columns are joined with ';', and any COLLATION other than 1 wraps
        /// the name in DESC(...): rows IX/A/1 and IX/B/2 give A;DESC(B). Returns null on any error.
        /// </summary>
        IndexStructure[] GetIndexesStructure(string tableName, string schemaName)
		{
			ArrayList arr = new ArrayList();
			DataTable dtIndexes = new DataTable();
			try
			{
				// Open is called unconditionally, so the connection must be closed on entry;
				// GetColumnsStructure, called just before, ensures this in its finally block.
				conn.Open();
				SqlCommand comm = new SqlCommand("sp_indexes_rowset",conn);
				comm.CommandType = CommandType.StoredProcedure;
				
				// tableName arrives as schema.table, so dropping the schema and the dot turns
				// dbo.Orders into Orders.
				string name = tableName.Remove(0, schemaName.Length + 1);
				comm.Parameters.Add(new SqlParameter("@table_name", name));

				SqlDataAdapter adapt = new SqlDataAdapter(comm);
				adapt.Fill(dtIndexes);

				while (dtIndexes.Rows.Count > 0)
				{	// get the info about this primary key
					string indName = Convert.ToString(dtIndexes.Rows[0]["INDEX_NAME"]);
					bool primaryKey= Convert.ToBoolean(dtIndexes.Rows[0]["PRIMARY_KEY"]);
					bool unique    = Convert.ToBoolean(dtIndexes.Rows[0]["UNIQUE"]);
					short collation =Convert.ToInt16(dtIndexes.Rows[0]["COLLATION"]);
					string colName  = Convert.ToString(dtIndexes.Rows[0]["COLUMN_NAME"]);
					string indExpr  = (collation == 1) ? colName : "DESC(" + colName + ")";
					
					dtIndexes.Rows.RemoveAt(0);
					// remove indexes with the same name
					int i=0;
					while (i<dtIndexes.Rows.Count)
					{
						string indName2 = Convert.ToString(dtIndexes.Rows[i]["INDEX_NAME"]);
						if (indName2.CompareTo(indName) == 0)
						{	// this is a duplicate indexes
							string colName2 = Convert.ToString(dtIndexes.Rows[i]["COLUMN_NAME"]);
							short collation2 =Convert.ToInt16(dtIndexes.Rows[i]["COLLATION"]);
							indExpr += (collation2 == 1) ? ";"+colName2 : ";DESC("+colName2+")";
							dtIndexes.Rows.Remove(dtIndexes.Rows[i]);
						}
						else
							i++;
					}

					IndexStructure index = new IndexStructure(indName,true,indExpr,string.Empty,unique,primaryKey,false,false);
					arr.Add(index);
				}
				IndexStructure[] indexes = (IndexStructure[])arr.ToArray(typeof(IndexStructure));
				return indexes;
			}
			catch
			{
				return null;
			}
			finally
			{
				if (conn != null) conn.Close();
			}
		}


        /// <summary>
        /// sp_MStablechecks gives each check constraint's name in column 0 and its definition in
        /// column 1. After Fill, the same command is reused per constraint to read its first
        /// extended property as the caption. Needs the connection that GetForeignKeyStructure
        /// leaves open; returns null on any error.
        /// </summary>
        ConstraintStructure[] GetConstraintsStructure(string tblName, string schemaName)
		{
			try
			{

				ArrayList arConstr = new ArrayList();
				SqlCommand comm = new SqlCommand("sp_MStablechecks",conn);
				DataTable dt = new DataTable();

				comm.CommandType = CommandType.StoredProcedure;
				comm.Parameters.Add(new SqlParameter("@tablename", TableStructure.GetFullTableName(schemaName, tblName)));

				SqlDataAdapter apt = new SqlDataAdapter(comm);
				apt.Fill(dt);
				foreach (DataRow row in dt.Rows)
				{	
					// get constraint name and expression
					string name = Convert.ToString(row[0]);
					string expDef= Convert.ToString(row[1]);
					string caption = string.Empty;
					
					// test for extended proprerty
					comm.CommandText = "SELECT VALUE FROM ::fn_listextendedproperty(NULL,'schema',@schemaName,'table',@tableName,'constraint',@constraintName)";
					comm.CommandType = CommandType.Text;
					comm.Parameters.Clear();
					comm.Parameters.Add(new SqlParameter("@schemaName",schemaName));
					comm.Parameters.Add(new SqlParameter("@tableName",TableStructure.GetShortTableName(tblName)));
					comm.Parameters.Add(new SqlParameter("@constraintName",name));
					
					object obj = comm.ExecuteScalar();
					
					if (obj != null) 
						caption = obj.ToString();

					ConstraintStructure constr = new ConstraintStructure(name,expDef,caption);
					arConstr.Add(constr);
				}
				ConstraintStructure[] constraints = (ConstraintStructure[])arConstr.ToArray(typeof(ConstraintStructure));
				return constraints;
			}
			catch
			{
				return null;
			}
		}


		/// <summary>
		/// Builds one ColumnStructure per row of sp_MShelpcolumns. Opens the connection only if it
		/// is closed and always closes it on exit. Returns null on any error.
		/// </summary>
		ColumnStructure[] GetColumnsStructure(string tblName, string schemaName)
		{
			try
			{
				if (conn.State == ConnectionState.Closed)
					conn.Open();
	
				ArrayList columns = new ArrayList();
				SqlCommand comm = new SqlCommand("sp_MShelpcolumns",conn);
				comm.CommandType = CommandType.StoredProcedure;
				comm.Parameters.Add(new SqlParameter("@tablename", TableStructure.GetFullTableName(schemaName, tblName)));
				SqlDataAdapter adapt = new SqlDataAdapter(comm);
				DataTable dt = new DataTable();
				
				adapt.Fill(dt);
				foreach (DataRow row in dt.Rows)
				{
					string name		= Convert.ToString(row["COL_NAME"]);
					string type		= Convert.ToString(row["COL_BASETYPENAME"]);
					int	   size		= Convert.ToInt32(row["COL_LEN"]);
					bool nullAble	= Convert.ToBoolean(row["COL_NULL"]);
					string defVal	= (row["TEXT"] == null || row["Text"] == DBNull.Value) ? null : Convert.ToString(row["TEXT"]);

					bool bIdentity	= Convert.ToBoolean(row["COL_IDENTITY"]);
					object identVal	= row["COL_INCREMENT"];
					// handle identity
					
					string autoinc = string.Empty;
					string autoval = string.Empty;
					if (bIdentity)
					{
						int incr = Convert.ToInt32(identVal);
						autoinc = incr.ToString();
						comm.CommandType = CommandType.Text;
						// The next identity value is derived from existing data: MAX for a
						// positive step, MIN otherwise.
						string stepOper = (incr > 0) ? "MAX" : "MIN";
						// get the max or min value for this
						comm.CommandText = "SELECT " + stepOper + "([" + name.Replace("]", "]]") + "]) FROM " + TableStructure.GetFullTableName(schemaName, tblName);
						// if row has no data might return DBNull so we have to handle it
						object maxVal = comm.ExecuteScalar();
						
						// An empty table yields DBNull and starts at the seed; a MAX of 41 with a
						// step of 1 gives 42, and a MIN of 95 with a step of -5 gives 90.
						autoval = (maxVal.GetType() == typeof(DBNull)) ? Convert.ToInt32(row["COL_SEED"]).ToString() : (Convert.ToInt32(maxVal) + incr).ToString();
					}
					
					// get column caption
					string caption = null;
					try
					{
						SqlCommand cmdCaption = new SqlCommand("SELECT VALUE FROM ::fn_listextendedproperty(NULL,'schema',@schemaName,'table',@tableName,'column',@columnName)",conn);
						cmdCaption.CommandType = CommandType.Text;
						cmdCaption.Parameters.Add(new SqlParameter("@schemaName",schemaName));
						cmdCaption.Parameters.Add(new SqlParameter("@tableName",TableStructure.GetShortTableName(tblName)));
						cmdCaption.Parameters.Add(new SqlParameter("@columnName",name));
						
						object objCaption = cmdCaption.ExecuteScalar();
						
						caption = (objCaption == null) ? null : objCaption.ToString();
					}
					catch
					{
					}

					string colLabel = null;
					try
					{
						SqlCommand cmdCaption = new SqlCommand("SELECT VALUE FROM ::fn_listextendedproperty('Caption','schema',@schemaName,'table',@tableName,'column',@columnName)",conn);
						cmdCaption.Parameters.Add(new SqlParameter("@schemaName",schemaName));
						cmdCaption.Parameters.Add(new SqlParameter("@tableName",TableStructure.GetShortTableName(tblName)));
						cmdCaption.Parameters.Add(new SqlParameter("@columnName",name));
						
						object objCaption = cmdCaption.ExecuteScalar();
						
						colLabel = (objCaption == null) ? null : objCaption.ToString();
					}
					catch
					{
					}
					
					ColumnStructure col = new ColumnStructure(name,colLabel,type,size,0,
						bIdentity,autoval,autoinc,defVal,false,nullAble,caption,false,false,
						false,false);
					columns.Add(col);
				}
				ColumnStructure[] retArr = (ColumnStructure[])columns.ToArray(typeof(ColumnStructure));
				return retArr;
			}	
			catch
			{
				return null;
			}
			finally
			{
				if (conn != null) conn.Close();
			}
		}

        /// <summary>
        /// Uses the numbered procedure sp_foreign_keys_rowset;2, whose table parameter has a
        /// different name when the server's major version is 09 or 10. Rows are grouped by FK_NAME
        /// as in GetIndexesStructure, with FK columns joined by ';'. The connection stays open for
        /// GetConstraintsStructure and the description query. Returns null on any error.
        /// </summary>
        ForeignKeyStructure[] GetForeignKeyStructure(string tableName, string schemaName)
		{
			try
			{
				if (conn.State != ConnectionState.Open)
					conn.Open();

				bool v9 = (conn.ServerVersion.Substring(0, 2).CompareTo("09") == 0);
				bool v10 = (conn.ServerVersion.Substring(0, 2).CompareTo("10") == 0);
			
				ArrayList arKeys = new ArrayList();
			
				SqlCommand comm	  = new SqlCommand("sp_foreign_keys_rowset;2",conn);
				
				comm.CommandType  = CommandType.StoredProcedure;
				string name = tableName.Remove(0, schemaName.Length + 1);
				
				if (v9 || v10)
					comm.Parameters.Add(new SqlParameter("@foreignkey_tab_name", name));
				else
					comm.Parameters.Add(new SqlParameter("@fk_table_name", name));

				DataTable dt = new DataTable();
				SqlDataAdapter adapt = new SqlDataAdapter(comm);
				adapt.Fill(dt);
				while (dt.Rows.Count > 0)
				{
					DataRow row		   = dt.Rows[0];
					string constraint  = Convert.ToString(row["FK_NAME"]);
					string pkSchema    = Convert.ToString(row["PK_TABLE_SCHEMA"]);

					string pkTable     = pkSchema + '.' + Convert.ToString(row["PK_TABLE_NAME"]);
					// we take column names 
					string table_cols  = Convert.ToString(row["FK_COLUMN_NAME"]);
					string description = string.Empty;
					
					string updateRule  = Convert.ToString(row["UPDATE_RULE"]);
					string deleteRule  = Convert.ToString(row["DELETE_RULE"]);
					int    onUpdate    = (int)VistaDBReferentialIntegrity.None;
					int    onDelete    = (int)VistaDBReferentialIntegrity.None;
					// Rule text maps to the VistaDBReferentialIntegrity code of that name; NO ACTION
					// and any other text stay None.
					switch(updateRule)
					{
						case "CASCADE"    : onUpdate = (int)VistaDBReferentialIntegrity.Cascade; break;
						case "SET NULL"   : onUpdate = (int)VistaDBReferentialIntegrity.SetNull; break;
						case "SET DEFAULT": onUpdate = (int)VistaDBReferentialIntegrity.SetDefault; break;
					}
					switch(deleteRule)
					{
						case "CASCADE"    : onDelete = (int)VistaDBReferentialIntegrity.Cascade; break;
						case "SET NULL"   : onDelete = (int)VistaDBReferentialIntegrity.SetNull; break;
						case "SET DEFAULT": onDelete = (int)VistaDBReferentialIntegrity.SetDefault; break;
					}

					// check this constaint for extended properties
					comm.CommandText = "SELECT VALUE FROM ::fn_listextendedproperty(NULL,'schema',@schemaName,'table',@tableName,'constraint',@constraintName)";
					comm.CommandType = CommandType.Text;
					comm.Parameters.Clear();
					comm.Parameters.Add(new SqlParameter("@schemaName",schemaName));
					comm.Parameters.Add(new SqlParameter("@tableName",TableStructure.GetShortTableName(tableName)));
					comm.Parameters.Add(new SqlParameter("@constraintName",constraint));
					
					object obj = comm.ExecuteScalar();
					
					if (obj != null) 
						description = obj.ToString();

					dt.Rows.RemoveAt(0);
					// check teh same constraint names
					int j=0;
					while(j<dt.Rows.Count)
					{
						DataRow row2 = dt.Rows[j];
						string constraint2 = Convert.ToString(row2["FK_NAME"]);
						if (constraint2.CompareTo(constraint) == 0)
						{	
							table_cols  += ';' + Convert.ToString(row2["FK_COLUMN_NAME"]);
							dt.Rows.Remove(row2);
						}
						else
							j++;
					}
					ForeignKeyStructure fk = new ForeignKeyStructure(constraint,pkTable,
						table_cols,description,onUpdate,onDelete);
					arKeys.Add(fk);
				
				}
				ForeignKeyStructure[] keys = (ForeignKeyStructure[])arKeys.ToArray(typeof(ForeignKeyStructure));
                return keys;
			}
			catch
			{
				return null;
			}
		}
		
		/// <summary>
		/// For generating the tableStructrure 
		/// </summary>
		TableStructure GetTableStructure(string tableName, string schemaName)
		{
			// Call order matters: columns close the connection, and indexes open and close it.
			// Foreign keys then open it and leave it open, so constraints and the description
			// query below run on that open connection. Null results are passed into TableStructure
			// as they are, but an error in the description query is not caught.
			ColumnStructure[] columns = GetColumnsStructure(tableName, schemaName);
			IndexStructure[] indexes = GetIndexesStructure(tableName, schemaName);
			ForeignKeyStructure[] relations = GetForeignKeyStructure(tableName, schemaName);
			ConstraintStructure[] constraints = GetConstraintsStructure(tableName, schemaName);
			
			string description = string.Empty;
			// With NULL at the column level, the lookup targets the table itself.
			SqlCommand query = new SqlCommand("SELECT VALUE FROM ::fn_listextendedproperty(NULL,'schema',@schemaName,'table',@tableName,NULL,NULL)",conn);
			query.Parameters.Add(new SqlParameter("@tableName",TableStructure.GetShortTableName(tableName)));
			query.Parameters.Add(new SqlParameter("@schemaName",schemaName));
			object table_ext = query.ExecuteScalar();
			if (table_ext != null)
				description = table_ext.ToString();
			
			TableStructure tab = new TableStructure(columns,indexes,relations,constraints,
				tableName, schemaName, description);
			return tab;
		}
		/// <summary>
		///  This fuction is used to retrieve database structure
		/// </summary>
		/// <returns></returns>
		public DatabaseStructure GetDatabaseStructure()
		{
			// Errors are rethrown after the finally block closes the connection. Progress is
			// reported as 0, then 10 after the table list, then 20 after the views, then climbs to
			// 100 across the tables.
			DatabaseStructure database = null; 
			SqlDataReader dataReader = null;
			ArrayList tabs	= new ArrayList();
			ArrayList tableStructures = new ArrayList();
			ArrayList owners= new ArrayList();
			ArrayList views	= new ArrayList();

			try
			{
				if (callBack != null) callBack(0,"Loading tables list...");
				conn.Open();
                   
				string description			  = string.Empty;
				// get extended props
				SqlCommand schemaCommand	  = new SqlCommand("SELECT VALUE FROM ::fn_listextendedproperty(default,default,default,default,default,default,default)",conn);
				schemaCommand.CommandType	  = CommandType.Text;
				object obj = schemaCommand.ExecuteScalar();
				if (obj != null)
					 description = obj.ToString();
				
				schemaCommand.CommandText	  = "sp_tables";
				schemaCommand.CommandType	  = CommandType.StoredProcedure;
				
				try
				{
					dataReader = schemaCommand.ExecuteReader();
					while (dataReader.Read())
					{
						// Columns 1, 2 and 3 of sp_tables are owner, name and type; only TABLE
						// rows are kept. owners and tabs grow together, so the same index gives a
						// table and its schema.
						if (dataReader.GetString(3) != "TABLE") 
							continue;
						owners.Add(dataReader.GetString(1));
						tabs.Add($"{dataReader.GetString(1)}.{dataReader.GetString(2)}");
					}	
				}
				catch
				{
					throw;
				}
				finally
				{
					// Each reader is closed before the next command runs on the shared connection.
					if (dataReader != null) dataReader.Close();
					if (callBack != null) callBack(QueryTimePart,"Loaing views information...");
				}                

				string view_name, owner_name, view_def;
				// views info
				try
				{
					schemaCommand.CommandText = "SELECT * FROM INFORMATION_SCHEMA.VIEWS";
					schemaCommand.CommandType = CommandType.Text;
					dataReader = schemaCommand.ExecuteReader();

					while (dataReader.Read())
					{
						// The columns of INFORMATION_SCHEMA.VIEWS are read by ordinal as schema,
						// name and definition, and each view is stored as schema.view. An encrypted
						// or overlong view has a NULL definition and cannot be created, so it is left out.
						if (dataReader.IsDBNull(3))
							continue;
						view_name = dataReader.GetString(2);
						owner_name = dataReader.GetString(1);
						view_def = dataReader.GetString(3);
						views.Add(new ViewStructure(owner_name + '.' + view_name, view_def, null));
					}	
				}
				catch
				{
					throw;
				}
				finally
				{
					dataReader.Close();
					if (callBack != null) callBack(QueryTimePart+10,string.Empty);
				}
				
				int progPeriod	= 100 - QueryTimePart - 10;
				for (int i=0, length=tabs.Count; i<length; i++)
				{
					string		  tableName = (string)tabs[i];
					string		  owner		= (string)owners[i];

					// Integer division spreads the last 80 points over the tables; for 4 tables
					// the reports are 40, 60, 80 and 100. With no tables the body never runs, so
					// length is never zero here.
					if (callBack != null) callBack(QueryTimePart + 10 + (progPeriod * (i + 1) / length),
						string.Format("Loading schema of table {0}",tableName));
					
					TableStructure  tab = GetTableStructure(tableName, owner);
					if (tab != null)
						tableStructures.Add(tab);
				}
				// The LCID comes from the running process's current culture, not from the server.
				database = new DatabaseStructure((TableStructure[])tableStructures.ToArray(typeof(TableStructure)),
					(ViewStructure[])views.ToArray(typeof(ViewStructure)),System.Globalization.CultureInfo.CurrentCulture.LCID,false,
					description,0);
			}
			catch
			{
				throw;
            }
            finally
            {
                conn.Close();
            }
            return database;
		}

        #endregion
    }
}
