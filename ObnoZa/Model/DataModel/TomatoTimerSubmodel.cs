namespace ObnoZa.Model.DataModel;

/// <summary>One phase of the focus timer: its length, LED pattern (English name) and background image.</summary>
public class TomatoTimerSubmodel
{
    public string Name { get; set; } = string.Empty;
    public int TotalSeconds { get; set; }
    public string PatternName { get; set; } = string.Empty;
    public ObnoZaImageModel? ImageData { get; set; }
}
