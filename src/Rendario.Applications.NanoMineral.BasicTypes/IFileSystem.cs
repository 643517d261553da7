/*
 * Puts directory and file operations behind an interface so they can be replaced; only the
 * SearchOption enum is taken from System.IO, for the pattern-based file enumeration.
 */
using System.Collections.Generic;
using System.IO;

namespace Rendario.Applications.NanoMineral.BasicTypes
{
    public interface IFileSystem
    {
        void CreateDirectory(string directory);
        void RenameDirectory(string existingFolder, string newFolder);
        void DeleteFile(string filename);
        bool DirectoryExists(string directory);
        IEnumerable<string> EnumerateFiles(string folder, string searchPattern, SearchOption searchOption);
        IEnumerable<string> EnumerateFiles(string folder);
        void DeleteDirectory(string existingLocation, bool recursive);
        IEnumerable<string> EnumerateDirectories(string folder);
    }
}
