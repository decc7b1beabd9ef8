
/*
 * Exposes one static, replaceable ItemsVM that any code can read or swap.
 */
namespace ZendeRix.VM;

public static class ItemListVmStatic
{
    public static ItemsVM VM { get; set; } = new ItemsVM();
}
