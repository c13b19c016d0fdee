/*
 * Shell actions for opening a folder and revealing a single file.
 */
namespace ScreenShh.Abstraction;

public interface IShell
{
    void OpenFolder(string folderPath);
    void RevealFile(string filePath);
}
