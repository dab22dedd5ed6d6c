/*
 * A drop target exposes a bool check taking DragDropInfo and an asynchronous AcceptDrop taking
 * IDragDropInfo.
 */
using System.Threading.Tasks;

namespace OblaRo
{
    public interface ICanAcceptDrop
    {
        bool TryGetDragDropInfo(DragDropInfo dragDrop);
        Task AcceptDrop(IDragDropInfo dragDrop);
    }
}
