namespace Renrozo.AttributeMatrix;
/// <summary>
/// One matrix row: its identifier and what a settings page shows of it. Cells are the row's starting coefficient for
/// each attribute column, in the order of Preset.Columns.
/// </summary>
public sealed class Effect
{
    public readonly string Id,Category,Name,Unit,Description,Formula; public readonly float[] Cells;
    public Effect(string id,string category,string name,string unit,string description,string formula,float[] cells){Id=id;Category=category;Name=name;Unit=unit;Description=description;Formula=formula;Cells=cells;}
}
