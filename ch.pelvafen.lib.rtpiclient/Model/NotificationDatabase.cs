/*
 * SQLite row: an on/off Status keyed by the Uid primary key.
 */
using SQLite;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class NotificationDatabase
    {
        [PrimaryKey]
        public int Uid { get; set; }
        public bool Status { get; set; }

    }
}
