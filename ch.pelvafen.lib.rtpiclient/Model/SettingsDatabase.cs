/*
 * SQLite name/value setting keyed by Id; Worker keeps the stop checksum in Id 2.
 */
using SQLite;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class SettingsDatabase
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
