/*
 * Byte-backed lamp selectors, None through Change in consecutive values.
 */
namespace ZendeRix.Helper;

public enum LedLamp : byte
{
    None = 0x30,
    Price = 0x31,
    Total = 0x32,
    Collect = 0x33,
    Change = 0x34
}
