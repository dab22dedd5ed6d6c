/*
 * Carries the label and sort choices of one media tree to and from XML; MediaBarSettingsDto holds
 * one of these per tree.
 */
using System.Xml.Serialization;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("MediaTreeSettings")]
public class MediaTreeSettingsDto : DataTransferObject<MediaTreeSettings>
{
    public MediaTreeSettingsDto() { }

    public MediaTreeSettingsDto(MediaTreeSettings s)
    {
        this.L1LabelFields = Dto.Create(s.L1LabelFields);
        this.L2LabelFields = Dto.Create(s.L2LabelFields);
        this.L3LabelFields = Dto.Create(s.L3LabelFields);
        this.L4LabelFields = Dto.Create(s.L4LabelFields);
        this.L1SortField = Dto.Create(s.L1SortField);
        this.IsL1SortAscending = Dto.Create(s.IsL1SortAscending);
    }

    public override void CopyTo(MediaTreeSettings destination, bool deepCopy = false)
    {
        // A null wrapper means the element was missing, so that destination value is kept; a
        // present wrapper is copied through Value. For example, a file holding only L1SortField
        // changes the sort field and leaves the four label fields and IsL1SortAscending as they
        // were.
        if (this.L1LabelFields != null) destination.L1LabelFields = this.L1LabelFields.Value;
        if (this.L2LabelFields != null) destination.L2LabelFields = this.L2LabelFields.Value;
        if (this.L3LabelFields != null) destination.L3LabelFields = this.L3LabelFields.Value;
        if (this.L4LabelFields != null) destination.L4LabelFields = this.L4LabelFields.Value;
        if (this.IsL1SortAscending != null) destination.IsL1SortAscending = this.IsL1SortAscending.Value;
        if (this.L1SortField != null) destination.L1SortField = this.L1SortField.Value;
    }

    public ValueDto<bool> IsL1SortAscending { get; set; }
    public ValueDto<MediaSortField> L1SortField { get; set; }
    public ValueDto<MediaLabelField> L1LabelFields { get; set; }
    public ValueDto<MediaLabelField> L2LabelFields { get; set; }
    public ValueDto<MediaLabelField> L3LabelFields { get; set; }
    public ValueDto<MediaLabelField> L4LabelFields { get; set; }
}
