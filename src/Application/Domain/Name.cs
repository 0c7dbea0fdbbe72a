namespace StEditor.Application.Domain;

/// <summary>
/// A component's name and the path of its source file without the extension, e.g. "/p/Main".
/// </summary>
public sealed record Name(string Value, string FileName)
{
    public Name WithFileName(string fileName) => this with { FileName = fileName };
}
