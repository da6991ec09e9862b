/*
 * Enumerates kinds of compute hardware, with explicit values starting at one.
 */
namespace Torritix.ModelManagement.Framework.CLI.DataObjects {

    public enum ComputeType {
        CPU = 1,
        GPU = 2,
        NPU = 3,
        Unknown = 4
    }
}
