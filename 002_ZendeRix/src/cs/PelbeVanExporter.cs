/*
 * Declares an empty public class PelbeVanExporter with no members.
 */
namespace ZendeRix.cs
{
    public class PelbeVanExporter
    {

    }
}
