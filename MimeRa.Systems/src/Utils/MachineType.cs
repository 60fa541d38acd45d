/*
 * Machine type codes as used in PE file headers; Native is zero.
 */
namespace MimeRa.Systems.Utils;

public enum MachineType
{
    Native = 0x0,
    x86 = 0x014c,
    Itanium = 0x0200,
    x64 = 0x8664
}
