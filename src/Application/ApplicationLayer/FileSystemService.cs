namespace StEditor.Application.ApplicationLayer;

public interface IFileSystemService
{
    Task<string> ReadFile(string path);

    Task WriteFile(string path, string text);

    Task RenameFile(string oldPath, string newPath);

    void CreateDirectoryIfNotExist(string path);
}

public sealed class FileSystemService : IFileSystemService
{
    public Task<string> ReadFile(string path) => File.ReadAllTextAsync(path);

    public Task WriteFile(string path, string text) => File.WriteAllTextAsync(path, text);

    public Task RenameFile(string oldPath, string newPath)
    {
        File.Move(oldPath, newPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// "" stands for the current folder, the folder of a bare file name, and creates nothing.
    /// </summary>
    public void CreateDirectoryIfNotExist(string path)
    {
        if (path.Length > 0)
            Directory.CreateDirectory(path);
    }
}
