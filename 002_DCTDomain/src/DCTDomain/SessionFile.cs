/*
 * Pairs a stored table file with the session ID it was stored under; both values are fixed at
 * construction.
 */
using System;
using FileHandler;

namespace DCTDomain
{
    public class SessionFile
    {
        public VFile File { get; private set; }
        public Guid SessionID { get; private set; }

        public SessionFile(VFile file, Guid sessionID)
        {
            this.File = file;
            this.SessionID = sessionID;
        }
    }
}
