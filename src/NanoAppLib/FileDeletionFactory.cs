/*
 * Deletes a file through an IFileSystem and asks the user to retry or cancel whenever the delete
 * throws, so a file held open by another program can be closed and the delete tried again.
 */
using System;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.ProcessingTypes;

namespace NanoAppLib
{
    public static class FileDeletionFactory
    {
        public static bool DeleteFile(string filename, IFileSystem fileSystem, IMessageDisplayer messageDisplayer)
        {
            const string message = "Unable to delete file {0} - please confirm it's not open in some other application";
            const string title = "Warning";

            // Loops until the delete succeeds, returning true, or the user picks Cancel, returning
            // false; any other dialog result, such as Retry, runs the delete again.
            while (true)
            {
                try
                {
                    fileSystem.DeleteFile(filename);
                    return true;
                }
                catch (Exception)
                {
                    // Every exception type reaches this prompt, not only errors caused by a file
                    // being open elsewhere.
                    var dialogResult = messageDisplayer.ShowMessage(string.Format(message, filename),
                        title,
                        System.Windows.Forms.MessageBoxButtons.RetryCancel,
                        System.Windows.Forms.MessageBoxIcon.Hand,
                        null);
                    if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                    {
                        break;
                    }
                    continue;
                }
            }

            return false;
        }

    }
}
