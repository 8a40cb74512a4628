/*
 * Builds the three timer phases with fixed defaults: a 1500-second (25-minute) focus phase, a
 * 300-second (5-minute) short break and a 900-second (15-minute) long break, with
 * LongBreakAfterCount starting at 4. Each phase gets a pattern by index and a background image by
 * name.
 */
using ObnoZa.Helpers;

namespace ObnoZa.Model.DataModel;

public class TomatoTimerModel
{
    public TomatoTimerSubmodel TomatoTimerData { get; }
    public TomatoTimerSubmodel ShortBreakData { get; }
    public TomatoTimerSubmodel LongBreakData { get; }
    public int LongBreakAfterCount { get; set; } = 4;

    public TomatoTimerModel()
    {
        // Indexes 3 and 4 require PatternNameList to return at least five entries; both breaks
        // share index 4.
        TomatoTimerData = new TomatoTimerSubmodel
        {
            Name = "Tomato",
            TotalSeconds = 1500,
            PatternName = PatternNameHelper.PatternNameList()[3]
        };
        // The lookup matches exact names in the design image list, so a renamed or missing image
        // leaves ImageData null.
        TomatoTimerData.ImageData = BackgroundImageHelper.GetBackgroundImageDataByName("Tomato focused");
        
        ShortBreakData = new TomatoTimerSubmodel
        {
            Name = "Short",
            TotalSeconds = 300,
            PatternName = PatternNameHelper.PatternNameList()[4]
        };
        ShortBreakData.ImageData = BackgroundImageHelper.GetBackgroundImageDataByName("Short break");
        
        LongBreakData = new TomatoTimerSubmodel
        {
            Name = "Long",
            TotalSeconds = 900,
            PatternName = PatternNameHelper.PatternNameList()[4]
        };
        LongBreakData.ImageData = BackgroundImageHelper.GetBackgroundImageDataByName("Long break");
    }
}
