/*
 * Holds the child records of a case record and keeps them in step with their owner. The
 * constructor subscribes to the owner's primary-key event, so each child's ParentPrimaryKey
 * follows the owner's key. ReassignDisplayOrder renumbers the children by their list position.
 */
namespace OblaRo.Collections;

public class ChildRecordList<TOwner, TChild>
    : CaseRecord<TOwner, TChild>.ChildRecordListInternal, IChildRecordList<TChild>
    where TOwner : CaseRecord<TOwner, TChild>
    where TChild : class, IChildRecord
{
    public ChildRecordList(TOwner owner) : base(owner)
    {
        // With a null owner no handler is attached, so children's parent keys are never updated
        // from here.
        if (owner is not null)
        {
            owner.PrimaryKeySet += HandlePrimaryKeySet;
        }
    }
    
    IReadOnlyArray<IChildRecord> IChildRecordListBase.ReassignDisplayOrder() => ReassignDisplayOrder();

    /// <summary>
    /// Numbers the children 1, 2, 3… in ReadOnly order and returns only the records whose
    /// DisplayOrder changed. For example, orders 1, 3, 3 become 1, 2, 3, and only the second record
    /// is returned.
    /// </summary>
    public IReadOnlyArray<TChild> ReassignDisplayOrder()
    {
        var index = 0;
        var changedRecords = new List<TChild>();

        foreach (var record in ReadOnly)
        {
            index++;

            if (record.DisplayOrder != index)
            {
                record.DisplayOrder = index;
                changedRecords.Add(record);
            }
        }

        return changedRecords.AsReadOnlyArray();
    }

    private bool CheckFields(IRecord? r)
    {
        return r switch
        {
            null => true,
            IChildRecord c when !c.DisplayOrder.IsBetween(1, int.MaxValue) => false,
            IChildMediaRecord c when !c.BarcodeId.IsBetween(1, int.MaxValue) => false,
            IRecordWithAttachment c => CheckFields(c.Attachment),
            _ => true
        };
    }

    private void HandlePrimaryKeySet(object? sender,
                                     ValueChangeEventArgs<int> e)
    {
        // Reads the owner's current key rather than the event arguments; a missing owner writes 0
        // to every child.
        var key = Owner?.PrimaryKey ?? 0;

        foreach (var child in ReadOnly)
        {
            child.ParentPrimaryKey = key;
        }
    }
}
