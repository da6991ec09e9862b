/*
 * Runs a WQL query and yields each result. As an iterator, nothing happens until enumeration
 * starts. The searcher lives until enumeration ends or the enumerator is disposed, and the yielded
 * objects are never disposed here.
 */
using System.Management;
using System.Runtime.Versioning;
using Torritix.ModelManagement.Framework.CLI.Interfaces;

namespace Torritix.ModelManagement.Framework.CLI.Services
{
    /// <summary>
    /// Runs WQL queries through System.Management.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WmiQueryService : IWmiQueryService
    {
        public IEnumerable<ManagementObject> Query(string queryString)
        {
            using var searcher = new ManagementObjectSearcher(queryString);
            foreach (ManagementObject obj in searcher.Get())
            {
                yield return obj;
            }
        }
    }
}
