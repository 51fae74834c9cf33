/*
 * Architecture of the captured machine; only x64 makes Is64Bit true.
 */
namespace BusinessLayer.DiffModel
{
    public enum MachineArchitecture
    {
        x86,
        x64
    }
}
