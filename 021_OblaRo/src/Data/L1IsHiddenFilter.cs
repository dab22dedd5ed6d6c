/*
 * An L1FlagFilter fixed to L1Flags.IsHidden; setting IsHidden to false selects L1 media without
 * the hidden bit.
 */
using OblaRo.Models;

namespace OblaRo.Data;

public class L1IsHiddenFilter : L1FlagFilter
{
    public L1IsHiddenFilter(bool isHidden = true)
        : base(L1Flags.IsHidden, isHidden)
    {
    }

    public override IRecordFilter Clone()
    {
        return new L1IsHiddenFilter(IsHidden);
    }

    public bool IsHidden
    {
        get => HasFlag;
        set => HasFlag = value;
    }
}
