/*
 * Abstracts running a WMI query string and returning ManagementObject results.
 */
using System.Management;

namespace Torritix.ModelManagement.Framework.CLI.Interfaces;

public interface IWmiQueryService {
    IEnumerable<ManagementObject> Query(string queryString);
}
