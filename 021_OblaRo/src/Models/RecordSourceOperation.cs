/*
 * The four record-source operations: select, insert, update and delete.
 */
namespace OblaRo.Models
{
    public enum RecordSourceOperation
    {
        Select,
        Insert,
        Update,
        Delete
    }
}
