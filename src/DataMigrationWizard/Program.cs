/*
 * Reads command-line switches into migration settings and, when the silent switch is given, builds
 * a DataMigrationEngine for the chosen source type and hands it the script file name. Switches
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
      // Starts true and the overwrite switch only sets it true again, so the engine always
      // receives false for its append argument.
      bool overwrite = true;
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
        // A switch that takes a value reads args[i + 1] without advancing i, so the value is
        // visited on the next pass and skipped only because it does not start with '-' or '/'; a
        // value beginning with '/' is itself parsed as an unknown switch, which shows help and
        // ends Main.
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
                  type = (MigrationType)(int.Parse(args[i + 1]));
                  break;
                case "cypher":
                  cypher = int.Parse(args[i + 1]);
                  break;
                case "constr":
                  connStr = args[i + 1];
                  break;
                case "silent":
                  silent = true;
                  break;
                case "source":
                  sourceFile = args[i + 1];
                  break;
                case "destination":
                  destFile = args[i + 1];
                  break;
                case "sourcepwd":
                  sourcePwd = args[i + 1];
                  break;
                case "destpwd":
                  destPwd = args[i + 1];
                  break;
                case "console":
                  showConsole = true;
                  break; 
                case "script":
                  script = args[i + 1];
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
                  codePage = int.Parse(args[i + 1]);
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
        // A missing value after the last switch or a non-numeric number lands here; help is shown
        // but Main continues with whatever was parsed before the failure.
        ShowHelp();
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
    }

    private static void AddMessage(string s)
    {
    }

    private static void ProgressBar(int percents)
    {
    }

    private static void ProgressStatus(string s)
    {
    }

  }
}
