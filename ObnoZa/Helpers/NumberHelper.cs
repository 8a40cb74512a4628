namespace ObnoZa.Helpers;

public static class NumberHelper
{
    /// <summary>The whole numbers from <paramref name="from"/> to <paramref name="to"/>, both included.</summary>
    public static List<int> NumberList(int from, int to) => Enumerable.Range(from, to - from + 1).ToList();
}
