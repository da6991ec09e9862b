using Torritix.ModelManagement.Framework.CLI.Interfaces;

namespace Torritix.ModelManagement.Framework.CLI.Services
{
    public class FileLocator : IFileLocator
    {
        /// <summary>
        /// Searches the folder and its subfolders; the paths come back in name order.
        /// </summary>
        public string[] GetMsiFiles(string directory) =>
            Directory.GetFiles(directory, "*.msi", SearchOption.AllDirectories).Order().ToArray();
    }
}
