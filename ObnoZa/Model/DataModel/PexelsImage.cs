namespace ObnoZa.Model.DataModel;

/// <summary>Named by the first commit's Giphy and Pexels models; nothing reads its members.</summary>
public class PexelsImage
{
}
