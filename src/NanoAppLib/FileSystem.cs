/*
 * Implements IFileSystem as a thin pass-through to System.IO's File, Directory and FileInfo, so
 * callers can work against the interface and use another implementation instead. A few members
 * return a marker value or skip the call when a file is missing, rather than throwing. Two members
 * first convert backslashes to the platform separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.NanoMineral.BasicTypes;

namespace NanoAppLib
{
    public class FileSystem : IFileSystem
    {
        public void CreateDirectory(string directory)
        {
            Directory.CreateDirectory(directory);
        }

        public void DeleteFile(string filename)
        {
            File.Delete(filename);
        }

        public bool DirectoryExists(string directory)
        {
            // Backslashes become the platform separator so Windows-style paths also resolve where
            // the separator is '/'; FileExists and the one-argument EnumerateFiles pass paths
            // through unchanged.
            return Directory.Exists(directory.Replace('\\', Path.DirectorySeparatorChar));
        }

        public bool FileExists(string filename)
        {
            return File.Exists(filename);
        }

        public long GetFileSize(string filename)
        {
            var file = new FileInfo(filename);
            
            // -1 marks a missing file, which keeps it distinct from a real empty file of length 0.
            return file.Exists ? file.Length : -1;
        }

        public void RenameDirectory(string existingFolder, string newFolder)
        {
            Directory.Move(existingFolder, newFolder);
        }

        public DateTime GetLastModifiedDate(string filename)
        {
            // A missing file yields DateTime.MinValue instead of an exception.
            return File.Exists(filename)
                ? File.GetLastWriteTime(filename)
                : DateTime.MinValue;
        }

        public void SetLastModifiedDate(string filename, DateTime dateTime)
        {
            // Setting the date on a missing file is skipped without any error.
            if (!File.Exists(filename))
            {
                return;
            }

            File.SetLastWriteTime(filename, dateTime);
        }

        public void MoveFile(string sourceFilename, string destinationFilename)
        {
            File.Move(sourceFilename, destinationFilename);
        }

        public void TruncateFileToZeroBytes(string filename)
        {
            // FileMode.Truncate needs an existing file and empties it on open; disposing the
            // stream straight away leaves a zero-byte file.
            using (new FileStream(filename, FileMode.Truncate))
            {
            }
        }

        public TextReader OpenFile(string filename)
        {
            // The returned reader keeps the file open until the caller disposes it.
            return File.OpenText(filename);
        }

        public string[] ReadAllLines(string filename)
        {
            return File.ReadAllLines(filename);    
        }

        public IEnumerable<string> EnumerateFiles(string folder, string searchPattern, SearchOption searchOption)
        {
            // Results are produced lazily as the caller iterates them.
            return Directory.EnumerateFiles(folder.Replace('\\', Path.DirectorySeparatorChar), searchPattern, searchOption);
        }

        public IEnumerable<string> EnumerateFiles(string folder)
        {
            return Directory.EnumerateFiles(folder);
        }

        public void DeleteDirectory(string existingLocation, bool recursive)
        {
            Directory.Delete(existingLocation, recursive);
        }

        public IEnumerable<string> EnumerateDirectories(string folder)
        {
            return Directory.EnumerateDirectories(folder);
        }

        public void FileSetAttributes(string filePath, FileAttributes attributes)
        {
            File.SetAttributes(filePath, attributes);
        }
    }
}
