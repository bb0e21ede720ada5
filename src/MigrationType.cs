/// <summary>
/// Kinds of database a migration can involve, with Unknown as the catch-all value.
/// </summary>
public enum MigrationType
{
    VistaDB,
    SQL,
    Access,
    SqlServerCe,
    Unknown
}
