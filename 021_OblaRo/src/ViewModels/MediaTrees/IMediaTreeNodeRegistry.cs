/*
 * Declares a registry of tree nodes, where each node is registered with an admittable parent,
 * along with removal, a membership test and a count.
 */
namespace OblaRo.ViewModels.MediaTrees
{
	public interface IMediaTreeNodeRegistry
	{
		void Register(
			ITreeRecordViewModel node,
			IAdmittableRecord admittableParent);

		void Unregister(ITreeRecordViewModel node);

		bool Contains(ITreeRecordViewModel node);

		int Count { get; }
	}
}
