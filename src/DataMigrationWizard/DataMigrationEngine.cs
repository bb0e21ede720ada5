/*
 * Copies a source database into a new or existing VistaDB file in two calls. LoadDatabaseStructure
 * reads the source schema through a reader, converts it to the destination structure and applies
 * any script file; GenerateDestinationDatabase then creates each table, copies its rows and adds
 * identities, defaults, indexes and constraints, and after all tables adds foreign keys and views.
 * Source and destination structures share table indexes, so table i in one is table i in the
 * other. Messages, status text and progress go to delegates, and abort is checked between steps.
 */
namespace DataMigrationWizard
{
  using System;
  using System.IO;
  using VistaDB;
	using VistaDB.DDA;
  using VistaDBStructure;
	/// <summary>
	/// Summary description for DataMigrationEngine.
	/// </summary>
	public class DataMigrationEngine
	{

    #region constants
    /// <summary>
    /// Progress is reported each time this percent of all source rows has been copied; with 1000
    /// rows the step is 1000 * 2 / 100 = 20 rows.
    /// </summary>
    private const int PercentLimit  = 2;
    #endregion
    #region fields
    private string sourceDbFileName;
    private string sourceDbPassword;
    private string scriptFileName  = null;
    private string sourceDbConnectionString;
    private int    sourceDbCypher;
    private bool   useUnicode;
    private int    codePage;
    private int    destDbLcid;
    private string destDbFileName;
    private string destDbPassword;
    private bool   removeOleHeaders = false;
    /// <summary>
    /// When false, CreateDatabase deletes the destination file before opening or creating it; when
    /// true, rows go into an existing file.
    /// </summary>
    private bool   appendData = false;
    /// <summary>
    /// Checked between steps and after each progress update; once true, the run returns without its
    /// final status message.
    /// </summary>
    private bool   abort = false;
    private MigrationType migrationType;
    private DatabaseStructure sourceDbStructure = null;
    private DatabaseStructure destDbStructure = null;
    private IMigrationDatabaseReader dbReader = null;
    private ThreadCallBack callBack = null;
    #endregion
    #region ctor
    /// <summary>
    /// For a VistaDB source: keeps the file, password and cypher, and takes the destination LCID
    /// from the current culture.
    /// </summary>
    public DataMigrationEngine(string sourceFile, string sourcePwd, int cypherType,
                               string destFile, string destFilePwd, int codePage, 
                               bool useUnicode, bool appendData)
    {
      this.sourceDbFileName   = sourceFile;
      this.sourceDbPassword   = sourcePwd;
      this.sourceDbCypher     = cypherType;
      this.destDbFileName     = destFile;
      this.destDbPassword     = destFilePwd;
      this.codePage           = codePage;
      this.useUnicode         = useUnicode;
      this.appendData         = appendData;
      this.destDbLcid         = System.Globalization.CultureInfo.CurrentCulture.LCID;
      this.migrationType      = MigrationType.VistaDB;
    }

    /// <summary>
    /// For SQL and Access sources, read through a connection string; the given type becomes the
    /// migration type.
    /// </summary>
    public DataMigrationEngine(string connectionString, string destinationFile, 
                               string destinationPwd, int codePage, 
                               bool useUnicode, bool removeOleHeaders, MigrationType type, bool appendData)
    {
      this.sourceDbConnectionString = connectionString;
      this.destDbFileName     = destinationFile;
      this.destDbPassword     = destinationPwd;
      this.codePage           = codePage;
      this.useUnicode         = useUnicode;
      this.removeOleHeaders   = removeOleHeaders;
      this.appendData         = appendData;
      this.destDbLcid         = System.Globalization.CultureInfo.CurrentCulture.LCID;
      this.migrationType      = type;
    }
    #endregion
    #region ctor
    public DataMigrationEngine(string sourceFile, string sourcePwd,
                               string destFile, string destFilePwd, int codePage,
                               bool useUnicode, bool appendData)
    {
      this.sourceDbFileName = sourceFile;
      this.sourceDbPassword = sourcePwd;
      this.destDbFileName = destFile;
      this.destDbPassword = destFilePwd;
      this.codePage = codePage;
      this.destDbLcid = System.Globalization.CultureInfo.CurrentCulture.LCID;
      this.useUnicode    = useUnicode;
      this.appendData    = appendData;
      this.migrationType = MigrationType.SqlServerCe;
    }
    #endregion
    #region OperationCallback
    /// <summary>
    /// Forwards a VistaDB operation status to callBack with the operation as its integer code;
    /// callBack is invoked without a null check, so it must be set first.
    /// </summary>
    private void OperationCallback(IVistaDBOperationCallbackStatus status)
    {
      this.callBack.Invoke((int)status.Operation, status.Message);
    }
    #endregion
    /// <summary>
    /// Cоздает считывателя структуры БД MS SQL Server CE
    /// </summary>
    private IMigrationDatabaseReader CreateSQLServerCEReader()
    {
      // The reader gets the current callBack, which GenerateDestinationDatabase sets to null
      // before calling this.
      return new SqlServerCEDataReader.SqlCEReader(this.sourceDbFileName, this.sourceDbPassword, this.callBack);
    }    
    #region LoadDatabaseStructure
    /// <summary>
    /// Загрузка схемы БД-источника
    /// </summary>
    public void LoadDatabaseStructure(ThreadCallBack callBack)
    {      
      // Must run before GenerateDestinationDatabase, which uses both structures; set ScriptFile
      // and DestDBLcid beforehand, since both are read here.
      this.callBack = callBack;
      // ---------- ОПРЕДЕЛЯЕМ ТИП ЗАГРУЗЧИКА, ЕСЛИ НУЖНО --------------- //
      // A SQL source keeps its type and gets the SQL Server reader; VistaDB and Access sources,
      // which have no reader of their own, are read as SQL Server CE.
      if (this.migrationType != MigrationType.SQL) this.migrationType = MigrationType.SqlServerCe;
      switch (this.migrationType)
      {
        case MigrationType.SqlServerCe:          
          this.dbReader = this.CreateSQLServerCEReader();
          break;
        case MigrationType.VistaDB:
          break;
        case MigrationType.SQL:
          this.dbReader = new SQLDataReader.SQLReader(this.sourceDbConnectionString, this.removeOleHeaders, this.callBack);
          break;
        case MigrationType.Access:
          break;
      }
      try
      {
        // ---------- ЗАПУСК ЗАГРУЗЧИКА СТРУКТУРЫ -------------------- //
        this.sourceDbStructure = this.dbReader.GetDatabaseStructure();      
        // ---------- УСТАНАВЛИВАЕМ ПАРАМЕТРЫ ЧИТАТЕЛЯ -------- //
        this.destDbStructure = this.sourceDbStructure.Convert((int)this.migrationType, this.destDbLcid);
        // ---------- ЗАГРУЗКА СХЕМЫ И СЦЕНАРИЯ -------- //
        if (!String.IsNullOrEmpty(this.scriptFileName))
        {
          // Loaded after Convert and into the destination structure only; the source structure stays
          // as read.
          this.destDbStructure.Load(this.scriptFileName);
        }
      }
      finally
      {
        // ---------- ЗАКРЫВАЕМ ЧИТАТЕЛЬ ----------------- //
        this.dbReader.CloseDatabase();
      }
    }
    #endregion   
    
    #region OnCallback
    /// <summary>
    /// Invokes callBack only when one is set, unlike OperationCallback.
    /// </summary>
    private void OnCallback(int progress, string text)
    {
      if (this.callBack != null)
      {
        this.callBack.Invoke(progress, text);
      }
    }
    #endregion
    #region GenerateDestinationDatabase
    /// <summary>
    /// Основной процесс миграции
    /// </summary>
    public void GenerateDestinationDatabase(AddMessageDelegate addMessage, ProgressBarDelegate progressBar, ProgressStatusDelegate progressStatus)
    {      
      // One slot per destination table holding the rows copied into it, or -1 when the table was
      // skipped or failed; the foreign key pass reads it. A null structure gives an empty array,
      // and the later TableCount access then throws into the outer catch.
      long[] addedRows = new long[this.destDbStructure == null ? 0 : this.destDbStructure.TableCount];
      IVistaDBTable table;
      long totalRowCount  = 0;
      long affectedRows   = 0;
      // ---------- ОПРЕДЕЛЯЕМ ТИП ЗАГРУЗЧИКА, ЕСЛИ НУЖНО --------------- //
      callBack = null;
      IMigrationDatabaseReader dbReader = null;
      // As in LoadDatabaseStructure, only a SQL source keeps its type; the others are read as
      // SQL Server CE.
      if (this.migrationType != MigrationType.SQL) this.migrationType = MigrationType.SqlServerCe;
      switch (this.migrationType)
      {
        case MigrationType.SqlServerCe:          
          dbReader = this.CreateSQLServerCEReader();
          break;
        case MigrationType.VistaDB:          
          break;
        case MigrationType.SQL: 
          dbReader = new SQLDataReader.SQLReader(this.sourceDbConnectionString, this.removeOleHeaders, this.callBack);
          break;
        case MigrationType.Access:
          break;
      }
      // ---------- получаем общее число записей в базе -------- //
      dbReader.OpenDatabase();
      // The reader is opened outside the try, so a failed open throws to the caller; once it is
      // open, the finally always closes it.
      try
      {
        // Sums the rows of every source table to get the base for percentages; SQL tables are
        // counted by FullSQLName, the others by plain name, which is the same for SQL Server CE.
        for (int i = 0, n = this.destDbStructure.TableCount; i < n; i++)
        {          
          string fullSqlName = String.Empty;
          if (this.migrationType == MigrationType.SQL)
          {
            fullSqlName = this.sourceDbStructure[i].FullSQLName;
          } 
          else 
          {
            fullSqlName = this.sourceDbStructure[i].TableName;
          }
          totalRowCount += dbReader.GetTableRowCount(fullSqlName);
        }

        // With fewer than 50 rows this is 0, and AddRows then reports progress after every row.
        long percentLimit = totalRowCount * PercentLimit / 100;        
        // ---------- СОЗДАЕМ БАЗУ ДАННЫХ ------------ //
        IVistaDBDatabase db = this.CreateDatabase();
        try
        {
          addMessage(String.Format("Database {0} created.", this.destDbFileName));
          db.Description = this.destDbStructure.Description;
          // ---------- СОЗДАЕМ ТАБЛИЦЫ ------------------------- //
          for (int i = 0, n = this.destDbStructure.TableCount; i < n; i++)
          {
            // Each table has its own try, so a failure is logged under the table name and marked
            // -1, and the next table is still created.
            try
            {
              progressStatus("Creating table " + this.destDbStructure[i].TableName + " ...");
              // Returning here or at the later abort checks still closes any open table, disposes
              // db and closes the reader through the finally blocks, but skips the final status
              // messages.
              if (abort) return;
              table = this.CreateTable(db, i);
              if (table != null)
              {
                try
                {
                  string tableName = this.destDbStructure[i].TableName;
                  addMessage(String.Empty);
                  addMessage(String.Format("Table {0} created.", tableName));
                  progressStatus(String.Format("Inserting " + totalRowCount.ToString() + " rows into table {0} ...", tableName));
                  if (abort) return;
                  // All tables share the same percentLimit and running affectedRows, so the bar
                  // shows progress across the whole database.
                  addedRows[i] = this.AddRows(totalRowCount, ref affectedRows, percentLimit, progressBar, addMessage, dbReader, table, i);
                  addMessage(String.Format("Inserted {0} rows.", addedRows[i].ToString()));
                  // ---------- СОЗДАЕМ ИНДЕКСЫ, ОГРАНИЧЕНИЯ, ВАЛЮТНОСТИ И СВОЙСТВА ПОЛЕЙ ---------- //
                  progressStatus(String.Format("Creating objects for table {0} ...", tableName));
                  if (abort) return;
                  this.CreateTableObjects(table, db, i, addMessage);
                }
                finally
                {
                  table.Close();
                }
              }
              else
              {
                // An unchecked table returns null from CreateTable and is marked -1, so it gets no
                // foreign keys.
                addedRows[i] = -1;
              }
            }
            catch (Exception exc)
            {
              addedRows[i] = -1;
              addMessage(String.Format("Table {0}{1}{2}", this.destDbStructure[i].TableName, Environment.NewLine, exc.Message));
            }
          }
          addMessage(String.Empty);
          // --------- СОЗДАЕМ ВНЕШНИЕ КЛЮЧИ ---------------------------------------- //
          for (int i = 0, n = this.destDbStructure.TableCount; i < n; i++)
          {
            // Foreign keys are added only after the table loop, so the primary table of each key
            // has already been created if it was selected; tables marked -1 are skipped.
            if (addedRows[i] >= 0)
            {              
              progressStatus(String.Format("Creating foreign keys for table {0} ...", this.destDbStructure[i].TableName));
              if (abort) return;
              this.CreateForeignKeys(db, i, addMessage);
            }
          }
          // ---------- СОЗДАЕМ ПРЕДСТАВЛЕНИЯ -------------------------------------- //
          // (если вдруг есть отдельные представления) //
          if (this.destDbStructure.Views.Count > 0)
          {
            addMessage(String.Empty);
            // The DDA database is closed before CreateViews reopens the same file in exclusive
            // read-write mode through a provider connection; the finally still disposes it.
            db.Close();
            this.CreateViews(this.destDbStructure.Views, this.destDbFileName, this.destDbPassword, addMessage);
          }
        }
        finally
        {
          if (db != null)
          {
            db.Dispose();
          }
        }
      }
      catch (Exception exc)
      {
        // Any exception outside the per-table catches ends here: its message is reported and
        // 'Migration finished' does not follow.
        progressStatus("Migration failed.");
        addMessage(exc.Message);
        return;
      }
      finally
      {
        dbReader.CloseDatabase();
        dbReader = null;
        GC.Collect();
      }
      progressStatus("Migration finished");
    }
    #endregion

    /// <summary>
    /// Copies every record of source table index into the open destination table and returns how
    /// many were posted. affectedRowCount carries the running total over all tables, and progress
    /// is raised each time it reaches a multiple of rowLimit, as a percentage of totalRowCount.
    /// Example: with rowLimit 20 and totalRowCount 1000, row 40 gives 100 * 40 / 1000 = 4.
    /// </summary>
    private long AddRows(long totalRowCount, ref long affectedRowCount, long rowLimit, 
                         ProgressBarDelegate progressBar, AddMessageDelegate addMessage, 
                         IMigrationDatabaseReader dbReader, IVistaDBTable table, int index)
    {      
      string tableName = String.Empty;
      // Both SQL and SQL Server CE sources are opened by FullSQLName, other sources by table name.
      if ((this.migrationType == MigrationType.SQL) || (this.migrationType == MigrationType.SqlServerCe))
      {
        tableName = this.sourceDbStructure[index].FullSQLName;
      } 
      else
      {
        tableName = this.sourceDbStructure[index].TableName;
      }    
      IMigrationTableReader sourceTable = dbReader.OpenTable(tableName);      
      long result = 0;
      try
      {
        object[] values;
        // ---------- ОСНОВНОЙ ЦИКЛ ПЕРЕНОСА ДАННЫХ ---------- //
        while (true)
        {       
          // ---------- СЧИТЫВАЕМ ЗАПИСЬ ИСТОЧНИКА ----------- // 
          values = sourceTable.GetRecord(this.destDbStructure[index]);
          // GetRecord takes the destination table structure and returns null after the last
          // record, which ends the loop.
          if (values == null)
          {
            break;
          }
          // -------- ДОБАВЛЯЕМ ЗАПИСЬ В ПРИЕМНИК --------- //
          table.Insert();
          
          // Values are put by position, so the reader must return them in the column order of the
          // created table; DBNull becomes null for VistaDB.
          for (int i = 0, n = values.Length; i < n; i++)
          {
            table.Put(i, (values[i] == DBNull.Value) ? null : values[i]);
          }
          table.Post();
          ++result;         
          affectedRowCount++;
          // -------- ИЗМЕНЯЕМ ИНДИКАТОРЫ -------- //
          if (affectedRowCount > 0)
          {
            // A rowLimit of 0 is treated as 1, and a totalRowCount of 0 as 1, so neither division
            // is by zero.
            if (affectedRowCount % ((rowLimit == 0) ? 1 : rowLimit) == 0)
            {
              progressBar((int)(100 * affectedRowCount / ((totalRowCount == 0) ? 1 : totalRowCount)));              
              if (abort) break;
            }
          }
        }
      }
      catch (Exception exc)
      {        
        addMessage(exc.Message);
      }
      finally
      {
        // ---------- ОСВОБОЖДАЕМ РЕСУРСЫ ------------ //
        sourceTable.Close();
      }
      // Any exception ends the copy for this table and is reported; the count returned is the rows
      // posted before it, and the source table is still closed.
      return result;
    }

    /// <summary>
    /// Builds the destination table from its structure, skipping unchecked columns; when the table
    /// itself is unchecked, returns null without touching db.
    /// </summary>
    private IVistaDBTable CreateTable(IVistaDBDatabase db, int index)
    {      
      TableStructure table = this.destDbStructure[index];
      if (!table.Checked) return null;
      // --------- СОЗДАЕМ ТАБЛИЦУ В API -------------- //
      ColumnStructure columnInfo;
      IVistaDBTableSchema schema = db.NewTable(table.TableName);
      schema.Description = table.Description;
      for (int i = 0, n = table.Columns.Count; i < n; i++)
      {
        columnInfo = table.Columns[i];
        if (!columnInfo.Checked) continue;
        switch (columnInfo.Type)
        {
          // Unicode string types keep their width and take code page 0.
          case (int)VistaDBType.NChar:
          case (int)VistaDBType.NVarChar:
          case (int)VistaDBType.NText:
            schema.AddColumn(columnInfo.ColumnName, (VistaDBType)columnInfo.Type, columnInfo.Width, 0);
            break;
          case (int)VistaDBType.Char:
          case (int)VistaDBType.VarChar:
          case (int)VistaDBType.Text:
            // With useUnicode, type + 1 turns Char, VarChar and Text into NChar, NVarChar and
            // NText with code page 0; otherwise the type and the configured code page are kept.
            // This relies on each N type directly following its plain type in VistaDBType.
            schema.AddColumn(columnInfo.ColumnName, (VistaDBType)(this.useUnicode ? columnInfo.Type + 1 : columnInfo.Type), 
                             columnInfo.Width, this.useUnicode ? 0 : this.codePage);
            break;
          default:
            schema.AddColumn(columnInfo.ColumnName, (VistaDBType)columnInfo.Type);
            break;
        }
        // Null, read-only, encryption, compression, caption and description are set for every
        // checked column.
        schema.DefineColumnAttributes(columnInfo.ColumnName, columnInfo.AllowNull, columnInfo.ReadOnly,
                                      columnInfo.Encrypted, columnInfo.Compressed, columnInfo.Caption, 
                                      columnInfo.Description);
      }
      return db.CreateTable(schema, true, false);
    }

    /// <summary>
    /// Adds identities and default values, then indexes, then constraints to a table that already
    /// holds its rows. Each object is tried on its own: a failure is logged and the rest continue,
    /// and each phase ends with one summary message.
    /// </summary>
    private void CreateTableObjects(IVistaDBTable table, IVistaDBDatabase db, int index, AddMessageDelegate addMessage)
    {
      TableStructure tableInfo = this.destDbStructure[index];
      try
      {
        ColumnStructure columnInfo;
        IndexStructure indexInfo;
        ConstraintStructure constraintInfo;
        bool hasError = false;
        bool hasObject = false;
        // ---------- СОЗДАЕМ ИДЕНТИФИКАТОРЫ ------------- //
        for (int i = 0, n = tableInfo.Columns.Count; i < n; i++)
        {
          columnInfo = tableInfo.Columns[i];
          if (!columnInfo.Checked) continue;
          hasObject = true;
          try
          {
            // Identity takes precedence over a default value on the same column; an empty default
            // string creates nothing.
            if (columnInfo.Identity)
            {
              table.CreateIdentity(columnInfo.ColumnName, columnInfo.SeedExpr, columnInfo.IncrementStep.ToString());
            }
            else if ((columnInfo.DefaultValue != null) && (columnInfo.DefaultValue != ""))
            {
              table.CreateDefaultValue(columnInfo.ColumnName, columnInfo.DefaultValue, columnInfo.UseDefaultInUpdate, null);
            }
          }
          catch (Exception exc)
          {
            addMessage(exc.Message);
            hasError = true;
          }
        }
        if (hasError)
        {
          addMessage("Identities and default values created with errors.");
        }
        else if (hasObject)
        {
          addMessage("Identities and default values created successfully.");
        }
        else
        {
          addMessage("No identities or default values found.");
        }
        // Abort is checked between phases, so the later phases are left undone.
        if (abort) return;
        // --------- СОЗДАЕМ ИНДЕКСЫ ------------- //
        hasError = false;
        hasObject = false;
        for (int i = 0, n = tableInfo.Indexes.Count; i < n; i++)
        {
          indexInfo = tableInfo.Indexes[i];
          if (!indexInfo.Checked) continue;
          addMessage("Building index " + (i+1) + "/" + n.ToString());          
          hasObject = true;
          try
          {
            // Only standard indexes are built; other checked indexes count as found but create
            // nothing.
            if (indexInfo.StandardIndex)
            {
              addMessage("Building standard index " + indexInfo.IndexName);
              table.CreateIndex(indexInfo.IndexName, indexInfo.Expression, indexInfo.PrimaryKey, indexInfo.Unique);
            }
          }
          catch (Exception exc)
          {
            addMessage(exc.Message);
            hasError = true;
          }
        }
        if (hasError)
        {
          addMessage("Indexes created with errors.");
        }
        else if (hasObject)
        {
          addMessage("Indexes created successfully.");
        }
        else
        {
          addMessage("No indexes found.");
        }
        if (abort) return;
        // --------- СОЗДАЕМ ОГРАНИЧЕНИЯ ------------- //
        hasError = false;
        hasObject = false;
        for (int i = 0, n = tableInfo.Constraints.Count; i < n; i++)
        {
          constraintInfo = tableInfo.Constraints[i];
          if (!constraintInfo.Checked) continue;
          hasObject = true;
          try
          {
            table.CreateConstraint(constraintInfo.ConstraintName, constraintInfo.Body, constraintInfo.Description, true, true, true);
          }
          catch (Exception exc)
          {
            addMessage(exc.Message);
            hasError = true;
          }
        }
        if (hasError)
        {
          addMessage("Constraints created with errors.");
        }
        else if (hasObject)
        {
          addMessage("Constraints created successfully.");
        }
        else
        {
          addMessage("No Constraints found on original table.");
        }
      }
      catch (Exception exc)
      {
        // Catches anything outside the per-object tries, so one table's objects cannot stop the
        // whole run.
        addMessage("Unexpected error, when creating table " + tableInfo.TableName + "\r\n" + exc.Message);
      }
    }

    /// <summary>
    /// Adds the checked foreign keys of one table, opening it only when the first checked key is
    /// reached, so tables without keys are never opened.
    /// </summary>
    private void CreateForeignKeys(IVistaDBDatabase db, int index, AddMessageDelegate addMessage)
    {
      TableStructure tableInfo = this.destDbStructure[index];
      ForeignKeyStructure fkInfo;      
      IVistaDBTable table = null;
      try
      {
        bool hasError = false;
        bool hasObject = false;
        for (int i = 0, n = tableInfo.ForeignKeys.Count; i < n; i++)
        {
          fkInfo = tableInfo.ForeignKeys[i];
          if (!fkInfo.Checked) continue;
          hasObject = true;
          try
          {
            if (table == null) table = db.OpenTable(tableInfo.TableName, true, false);
            // Update and delete rules are stored as integers and cast to
            // VistaDBReferentialIntegrity values.
            table.CreateForeignKey(fkInfo.ForeignKeyName, fkInfo.ForeignKeyColumns, fkInfo.PrimaryTable, 
                                   (VistaDBReferentialIntegrity)fkInfo.UpdateRule,
                                   (VistaDBReferentialIntegrity)fkInfo.DeleteRule, fkInfo.Description);
          }
          catch (Exception exc)
          {
            addMessage(exc.Message);
            hasError = true;
          }
        }
        if (hasError)
        {
          addMessage("\r\nForeign keys for table " + tableInfo.TableName + " created with errors.");
        }
        else if (hasObject)
        {
          addMessage("\r\nForeign keys for table " + tableInfo.TableName + " created successfully.");
        }
      }
      catch (Exception exc)
      {
        addMessage("\r\nUnexpected error, when creating table " + tableInfo.TableName + "\r\n" + exc.Message);
      }
      finally
      {
        if (table != null)
        {
          table.Close();
        }
      }
    }

    /// <summary>
    /// Runs each checked view's SQL through a provider connection opened on the destination file
    /// with its password.
    /// </summary>
    private void CreateViews(DatabaseStructure.ViewCollection views, string dbName, string pwd, AddMessageDelegate addMessage)
    {
      try
      {
        VistaDB.Provider.VistaDBConnectionStringBuilder builder = new VistaDB.Provider.VistaDBConnectionStringBuilder();
        builder.DataSource = dbName;
        builder.OpenMode = VistaDBDatabaseOpenMode.ExclusiveReadWrite;
        builder.Password = pwd;
        using (VistaDB.Provider.VistaDBConnection conn = new VistaDB.Provider.VistaDBConnection(builder.ConnectionString))
        {
          using (VistaDB.Provider.VistaDBCommand cmd = new VistaDB.Provider.VistaDBCommand(string.Empty, conn))
          {
            conn.Open();
            // With no checked view created the summary is 'Views not created.'
            bool hasErrors = false;
            bool hasSuccess = false;
            for (int i = 0; i < views.Count; i++)
            {
              VistaDBStructure.ViewStructure view = views[i];
              if (view.Checked)
              {
                try
                {
                  addMessage("Creating view " + view.Name);
                  // Each view's statement follows set check view off in one command text, so the
                  // setting is sent with every view.
                  cmd.CommandText = "set check view off; " + view.SqlState;
                  cmd.ExecuteNonQuery();
                  hasSuccess = true;
                  addMessage("View " + view.Name + " created successfully");
                  addMessage(String.Empty);
                }
                catch (VistaDB.Diagnostic.VistaDBException exc)
                {
                  // Only VistaDBException is reported per view; other exceptions, including a
                  // failed open, end the view step and are reported by the outer catch.
                  addMessage(exc.Message);
                  hasErrors = true;
                }
              }
            }
            if (hasErrors || !hasSuccess)
            {
              if (hasSuccess)
              {
                addMessage("Views created with errors.");
              }
              else
              {
                addMessage("Views not created.");
              }
            }
            else
            {
              addMessage("Views created successfully.");
            }
          }
        }
      }
      catch (Exception exc)
      {
        addMessage(exc.Message);
      }
    }

    /// <summary>
    /// Opens the destination through the DDA engine: the file is deleted first unless appending,
    /// then opened if it still exists, otherwise created with the cluster size, LCID and case
    /// sensitivity of the destination structure.
    /// </summary>
    private IVistaDBDatabase CreateDatabase()
    {
      VistaDBEngine engine = VistaDBEngine.Connections;
      IVistaDBDDA API = engine.OpenDDA();
      if (!this.appendData)
      {
        System.IO.File.Delete(this.destDbFileName);
      }
      if (File.Exists(this.destDbFileName))
      {
        return API.OpenDatabase(this.destDbFileName, VistaDBDatabaseOpenMode.ExclusiveReadWrite, this.destDbPassword);
      }
      return API.CreateDatabase(this.destDbFileName, true, this.destDbPassword, 
                this.destDbStructure.ClusterSize, this.destDbStructure.LCID, 
                this.destDbStructure.CaseSensitive);
    }

    #region properties
    /// <summary>
    /// Свойство SourceDbStructure
    /// </summary>
    internal DatabaseStructure SourceDbStructure
    {
      get
      {
        return this.sourceDbStructure;
      }
      set
      {
        // Replacing the source structure changes the names that row counting and AddRows read; it
        // must keep the same table order as the destination.
        this.sourceDbStructure = value;
      }
    }
    /// <summary>
    /// Свойство DestinationDbStructure
    /// </summary>
    internal DatabaseStructure DestinationDbStructure
    {
      get
      {
        return this.destDbStructure;
      }
      set
      {
        this.destDbStructure = value;
      }
    }
    /// <summary>
    /// Свойство ScriptFile
    /// </summary>
    public string ScriptFile
    {
      get
      {
        return this.scriptFileName;
      }
      set
      {
        // Read by LoadDatabaseStructure; a null or empty name loads no script.
        this.scriptFileName = value;
      }
    }
    /// <summary>
    /// Свойство DestDBLcid
    /// </summary>
    internal int DestDBLcid
    {
      get
      {
        return this.destDbLcid;
      }
      set
      {
        // Passed as the LCID to Convert in LoadDatabaseStructure, so set it before loading; it
        // defaults to the current culture.
        this.destDbLcid = value;
      }
    }
    #endregion
  }
}
