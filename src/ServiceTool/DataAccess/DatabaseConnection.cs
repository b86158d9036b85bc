/*
 * Holds the database path that a Repository is built with.
 */
namespace ServiceTool.DataAccess
{
    public class DatabaseConnection
    {
        public string DatabasePath { get; set; }
    }
}
