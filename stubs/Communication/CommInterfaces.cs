// Replacement for the maker's CommInterfaces library (not to be had): the data link contract
// shared by the Serial and TcpIp links. Written from how 002_DCTDomain uses it. The links of
// this replacement reach a stand-in drive (StandInDrive.cs), not a port or socket.
using System;

namespace CommInterfaces
{
    /// <summary>
    /// Reports a link error as text (DriveCommunication logs it as a minor fault).
    /// </summary>
    public delegate void ErrorEventDelegate(object sender, string info);

    /// <summary>
    /// Link status codes; CommunicationManager converts them to Int16.
    /// </summary>
    public enum DataLinkErrorCodes
    {
        CONNECTION_OK = 0,
        CONNECTION_CLOSED = 1
    }

    /// <summary>
    /// A data link (serial port or TCP connection) under the HMI protocol.
    /// </summary>
    public interface IDataLinkLayer
    {
        /// <summary>
        /// Raised when the link meets an error.
        /// </summary>
        event ErrorEventDelegate ErrorInfoEvent;

        /// <summary>
        /// The name the link was opened with (port name or address).
        /// </summary>
        string GetDataLinkName();
    }

    /// <summary>
    /// A link of this replacement: the stand-in drive it reaches.
    /// </summary>
    internal interface IStandInLink
    {
        StandIn.StandInDrive Device { get; }
    }
}
