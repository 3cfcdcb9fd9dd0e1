/*
 * Holds the SQLite open flags used whenever the database connection is created.
 */
using SQLite;

namespace ch.pelvafen.lib.rtpiclient
{
    public class Constants
    {
        public const SQLiteOpenFlags Flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache;
    }
}
