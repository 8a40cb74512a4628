namespace ObnoZa.Lib.Util;

/// <summary>A file in the device's storage.</summary>
public sealed record FileStruct(string Name, long Size);
