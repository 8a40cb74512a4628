namespace ObnoZa.Controls;

public partial class PaginationControl : ContentView
{
    public PaginationControl()
    {
        // Both buttons start disabled in markup, so neither works until SetState is called.
        InitializeComponent();
    }

    public event EventHandler? PrevClicked;
    public event EventHandler? NextClicked;

    /// <summary>Set both the page label and Prev/Next button enabled states in one call.</summary>
    public void SetState(int page, bool hasNext)
        => SetState(page.ToString(), hasPrev: page > 1, hasNext);

    /// <summary>Set the label to an arbitrary string (e.g. "3 / 7") with explicit button states.</summary>
    public void SetState(string pageText, bool hasPrev, bool hasNext)
    {
        // Text is taken as given; the int overload enables Prev only when page exceeds 1.
        PageLabel.Text      = pageText;
        PrevBtn.IsEnabled   = hasPrev;
        NextBtn.IsEnabled   = hasNext;
    }

    /// <summary>
    /// Raised with this control as sender and empty args, so handlers never see which Button fired.
    /// </summary>
    private void OnPrevClicked(object sender, EventArgs e)
        => PrevClicked?.Invoke(this, EventArgs.Empty);

    private void OnNextClicked(object sender, EventArgs e)
        => NextClicked?.Invoke(this, EventArgs.Empty);
}
