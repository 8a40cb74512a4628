namespace ObnoZa.Model.DataModel;

/// <summary>Named by the app's Giphy and Pexels models; nothing reads its members.</summary>
public class GiphyImageData
{
}
