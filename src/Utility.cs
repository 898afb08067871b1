/*
 * Lists the PAC types, which name the per-type repository subfolders.
 */
namespace BL.Utility
{
    public enum PACType
    {
        Portable
    }
}
