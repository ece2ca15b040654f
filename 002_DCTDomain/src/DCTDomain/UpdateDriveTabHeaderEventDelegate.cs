/*
 * Declares a parameterless, void delegate type for drive tab header updates.
 */
namespace DCTDomain
{
    public delegate void UpdateDriveTabHeaderEventDelegate();
}
