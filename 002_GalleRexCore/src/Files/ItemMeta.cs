/*
 * What MetadataStore keeps for one file: rating, mark, colour label and keywords.
 */
using System.Text.Json.Serialization;

namespace GalleRex.Core.Files;

public sealed class ItemMeta
{
    public int Rating { get; set; }
    public bool Marked { get; set; }
    public ColorLabel Label { get; set; }
    public List<string> Keywords { get; set; } = [];

    [JsonIgnore]
    public bool IsEmpty => Rating == 0 && !Marked && Label == ColorLabel.None && Keywords.Count == 0;

    public ItemMeta Clone() => new() { Rating = Rating, Marked = Marked, Label = Label, Keywords = [.. Keywords] };
}
