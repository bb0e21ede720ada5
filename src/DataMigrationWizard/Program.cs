/*
 * Reads command-line switches into migration settings and, when the silent switch is given, builds
 * a DataMigrationEngine for the chosen source type, hands it the script file name and runs the
 * migration, writing its messages and progress to the console. Switches
 * begin with '-' or '/' and match without regard to case, and those taking a value read the next
 * argument. When the console switch is set, the program waits for input once it gets past parsing
 * and the silent check.
 */
using System;
using System.Text;

namespace DataMigrationWizard
{
  static class Program
  {
    /// <summary>
    /// Set by the console switch; the final block of Main reads it to wait on Console.Read.
    /// </summary>
    static bool showConsole = false;

    [STAThread]
    static void Main(string[] args)
    {
      // ---------- УСТАНОВКА ПАРАМЕТРОВ ПО УМОЛЧАНИЮ ---------- //
      MigrationType type = MigrationType.VistaDB;
      bool silent = false;     
      bool unicode = false;
      // Without the overwrite switch the engine appends to an existing destination file.
      bool overwrite = false;
      bool removeOleHeaders = false;
      string sourceFile = String.Empty;
      string script = String.Empty;
      string connStr = String.Empty;
      string destFile = String.Empty;
      string sourcePwd = null;
      string destPwd = null;
      int cypher = 0;
      int codePage = Encoding.Default.CodePage;
      // ---------- ПАРСИНГ ПАРАМЕТРОВ ------------------------- //
      try
      {
        // A switch that takes a value reads args[++i], so the value is never parsed as a switch,
        // even when it begins with '/' or '-'.
        for (int i = 0, n = args.Length; i < n; i++)
        {
          string arg = args[i];
          if (arg.Length >= 1)
          {
            if ((arg[0] == '-') || (arg[0] == '/'))
            {
              arg = arg.Substring(1);
              switch (arg.ToLower())
              {
                case "type":
                  // The number is cast straight to MigrationType; a value matching none of the
                  // engine cases below leaves migrator null.
                  type = (MigrationType)(int.Parse(args[++i]));
                  break;
                case "cypher":
                  cypher = int.Parse(args[++i]);
                  break;
                case "constr":
                  connStr = args[++i];
                  break;
                case "silent":
                  silent = true;
                  break;
                case "source":
                  sourceFile = args[++i];
                  break;
                case "destination":
                  destFile = args[++i];
                  break;
                case "sourcepwd":
                  sourcePwd = args[++i];
                  break;
                case "destpwd":
                  destPwd = args[++i];
                  break;
                case "console":
                  showConsole = true;
                  break; 
                case "script":
                  script = args[++i];
                  break;
                case "unicode":
                  unicode = true;
                  break;                                                      
                case "overwrite":
                  overwrite = true;
                  break;                                                      
                case "oleheaders":
                  removeOleHeaders = true;
                  break;
                case "codepage":
                  codePage = int.Parse(args[++i]);
                  break;
                default:
                  ShowHelp();
                  return;
              }
            }
          }
        }
      }
      catch
      {
        // A missing value after the last switch or a non-numeric number lands here; as with an
        // unknown switch, help is shown and Main ends.
        ShowHelp();
        return;
      }
      // Without the silent switch Main stops here, so the engine is only built in silent mode.
      if (!silent)
      {
        return;
      }
      // ---------- КОД МИГРАЦИИ ---------------- //
      DataMigrationEngine migrator = null;
      // VistaDB sources pass the cypher; SQL and Access sources use the connection string and the
      // OLE header option; SQL Server CE uses the source file and password.
      switch (type)
      {
        case MigrationType.VistaDB:
          migrator = new DataMigrationEngine(sourceFile, sourcePwd, cypher, destFile,
                                             destPwd, codePage, unicode, !overwrite);
          break;

        case MigrationType.SQL:
        case MigrationType.Access:
          migrator = new DataMigrationEngine(connStr, destFile, destPwd, codePage, unicode, removeOleHeaders, type, !overwrite);
          break;

        case MigrationType.SqlServerCe:
          migrator = new DataMigrationEngine(sourceFile, sourcePwd, destFile,
                                             destPwd, codePage, unicode,
                                             !overwrite);
          break;
      }

      try
      {
        if (migrator == null)
        {
          return;
        }
        // ---------- ЗАГРУЗКА СХЕМЫ И СЦЕНАРИЯ -------- //
        migrator.ScriptFile = script;
        migrator.LoadDatabaseStructure(null);
        migrator.GenerateDestinationDatabase(AddMessage, ProgressBar, ProgressStatus);
      }
      finally
      {
        if (showConsole)
        {
          Console.Read();
        }

      }
    }

    private static void ShowHelp()
    {      
      Console.WriteLine("Usage: DataMigrationWizard -silent [-type N] -source FILE -destination FILE [switches]");
      Console.WriteLine("  -silent             run the migration (without it nothing is done)");
      Console.WriteLine("  -type N             0 VistaDB (default), 1 SQL, 2 Access, 3 SQL Server CE; the engine reads VistaDB and Access sources as SQL Server CE");
      Console.WriteLine("  -source FILE        source database file");
      Console.WriteLine("  -sourcepwd PWD      source password");
      Console.WriteLine("  -destination FILE   destination VistaDB file");
      Console.WriteLine("  -destpwd PWD        destination password");
      Console.WriteLine("  -overwrite          re-create the destination instead of adding to it");
      Console.WriteLine("  -unicode            make Char, VarChar and Text columns NChar, NVarChar and NText");
      Console.WriteLine("  -codepage N         code page of non-Unicode columns");
      Console.WriteLine("  -script FILE        script file applied to the destination structure");
      Console.WriteLine("  -constr STRING      connection string of a SQL or Access source");
      Console.WriteLine("  -oleheaders         remove OLE headers from bitmaps of a SQL or Access source");
      Console.WriteLine("  -cypher N           cypher of a VistaDB source");
      Console.WriteLine("  -console            wait for a key at the end");
    }

    private static void AddMessage(string s)
    {
      Console.WriteLine(s);
    }

    private static void ProgressBar(int percents)
    {
      Console.WriteLine(percents + "%");
    }

    private static void ProgressStatus(string s)
    {
      Console.WriteLine(s);
    }

  }
}
