/*
 * Checks two controls inside fixture.Host.Invoke, so they are built and used where the shared host
 * does UI work, and returns the values to assert.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using ObnoZa.Controls;
using ObnoZa.Popups;
using ObnoZa.Tests.App;
using Xunit;

namespace ObnoZa.Tests.Controls;

[Collection("App")]
public class ControlTests(HostFixture fixture)
{
    [Fact]
    public async Task RangeSliderClampsItsValuesIntoANarrowedRange()
    {
        var (lower, upper, reported) = await fixture.Host.Invoke(() =>
        {
            var slider = new RangeSlider { Minimum = 0, Maximum = 10, LowerValue = 2, UpperValue = 8 };
            var reported = new List<double>();
            slider.UpperValueChanged += (_, v) => reported.Add(v);
            // Narrowing the range to 3–5 must lift LowerValue from 2 to 3 and pull UpperValue from
            // 8 down to 5.
            slider.Minimum = 3;
            slider.Maximum = 5;
            return Task.FromResult((slider.LowerValue, slider.UpperValue, reported));
        });
        Assert.Equal(3, lower);
        Assert.Equal(5, upper);
        // The handler is attached after construction, so only the clamp from 8 to 5 is reported,
        // once.
        Assert.Equal([5d], reported);
    }

    [Fact]
    public async Task CrashReportPopupTaskEndsWithTheChoiceMadeWhenItCloses()
    {
        var result = await fixture.Host.Invoke(async () =>
        {
            // The returned task stays pending while the popup is open and ends only when it
            // closes.
            var shown = CrashReportPopup.ShowCrashReportAsync(new InvalidOperationException("boom"), canIgnore: true);
            var popup = Popup.OpenPopups.OfType<CrashReportPopup>().Single();
            Assert.False(shown.IsCompleted);
            // The typed comment has surrounding spaces, and UserComment is expected trimmed.
            fixture.Host.Type("UserCommentEditor", " too slow ");
            // Ignore is offered because canIgnore is true; choosing it must give ShouldExit false.
            fixture.Host.Tap("IgnoreButton");
            return await shown.WaitAsync(TimeSpan.FromSeconds(10));
        });
        Assert.False(result.ShouldExit);
        Assert.Equal("too slow", result.UserComment);
        Assert.Empty(Popup.OpenPopups.OfType<CrashReportPopup>());
    }
}
