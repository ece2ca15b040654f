/*
 * Holds a list of Drive objects that starts empty and is returned directly, so callers change it
 * in place.
 */
using System.Windows.Forms;
using System.Collections.Generic;


using RendaNia;
using DCTDomain;


namespace DCTDomain
{
    public class DriveManager
    {
        private List<Drive> _drives;

        public DriveManager()
        {
            _drives = new List<Drive>();
        }

        public List<Drive> Drives
        {
            get
            {
                return _drives;
            }
        }
    }
}
