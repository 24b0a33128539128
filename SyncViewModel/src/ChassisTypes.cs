/*
 * Names four chassis kinds by numeric codes.
 */
namespace SyncViewModel
{
    public enum ChassisTypes { Desktop = 0x3, Portable = 0x8, Notebook = 0xa, All_in_one = 0xd }
}
