/*
 * Process-wide static holder for the open database path, null until assigned.
 */
namespace CustomContactsMac.Views
{
    public static class DatabaseState
    {
        public static string? CurrentDatabasePath { get; set; }
    }
}
