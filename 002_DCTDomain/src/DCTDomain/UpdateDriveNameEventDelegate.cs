/*
 * Declares a parameterless, void delegate type for drive-name update notifications.
 */
namespace DCTDomain
{
    public delegate void UpdateDriveNameEventDelegate();
}
