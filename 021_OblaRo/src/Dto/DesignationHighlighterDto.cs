/*
 * Carries a highlighter's id, description, color and group as wrapped optional values, filled from
 * a Highlighter and written back to one through CopyTo.
 */
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Dto;

public class DesignationHighlighterDto : DataTransferObject<Highlighter>
{

    public DesignationHighlighterDto()
    {

    }

    public DesignationHighlighterDto(Highlighter s)
    {
        // Each source field is wrapped so that CopyTo can later tell which values are present.
        Id = Dto.Create<int>(s.Id);
        Color = Dto.Create<Color>(s.Color);
        Group = Dto.Create<HighlighterGroup>(s.Group);
        Description = Dto.Create(s.Description, false);
    }

    public override void CopyTo(Highlighter destination, bool deepCopy = false)
    {
        // Only values that report present are written, so any field without one keeps the
        // destination's current value.
        if (Id.TryGetValue(out var id))
        {
            destination.Id = id;
        }

        if (Description.TryGetValue(out var description))
        {
            destination.Description = description;
        }

        if (Color.TryGetValue(out var color))
        {
            destination.Color = color;
        }

        if (Group.TryGetValue(out var group))
        {
            destination.Group = group;
        }
    }

    public ValueDto<int> Id { get; set; }

    public StringDto Description { get; set; }

    public ValueDto<Color> Color { get; set; }

    public ValueDto<HighlighterGroup> Group { get; set; }

}
