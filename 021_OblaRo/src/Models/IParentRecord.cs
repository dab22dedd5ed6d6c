/*
 * Case record that owns a child list, creates new children and fetches a child by index from
 * either a repository or a read context.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Settings;
using System.Threading.Tasks;

namespace OblaRo.Models
{
    public interface IParentRecord : IParentRecordBase, ICaseRecord
    {
        /// <summary>
        /// Both overloads return a nullable child, so callers must handle null for an index that
        /// yields no child.
        /// </summary>
        Task<IChildRecord?> GetChildAt(int index, IRepository repo);

        Task<IChildRecord?> GetChildAt(int index, IRepositoryReadContext repo);

        IChildRecord CreateChild();

        IChildRecordList Children { get; }
    }
}
