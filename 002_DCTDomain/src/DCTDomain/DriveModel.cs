/*
 * Drive model codes; the Mondeo value 100 selects Mondeo-specific version fields when target info
 * is written or read.
 */
namespace DCTDomain
{
    public enum DriveModel
    {
        Undefined = 0,
        Micro = 10,
        Twenty = 20,
        Mondeo = 100
    }
}
