/*
 * Wraps the given database path in a DatabaseConnection, created once by the constructor and only
 * readable from outside.
 */
namespace ServiceTool.DataAccess
{
    public class Repository
    {
        public DatabaseConnection DatabaseConnection { get; private set; }

        public Repository(string databasePath)
        {
            DatabaseConnection = new DatabaseConnection { DatabasePath = databasePath };
        }
    }
}
