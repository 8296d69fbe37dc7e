using System;

namespace ZennoRix
{
  /// <summary>
  /// Delegate forcommunication methods
  /// </summary>
  /// <param name="Bytes">Number of bytes to read</param>
  public delegate void NewData(int Bytes);

  public class EFTDIException : Exception
  {
    public EFTDIException(string aMes) : base(aMes)
    {
    }
  }

  /// <summary>
  /// Interface for LabStasher comunication protocol
  /// </summary>
  public interface IProto : IDisposable
  {
    ///<summary>
    ///Called when there is new data to read
    ///</summary>
    event NewData OnNewData;

    /// <summary>
    /// Set name of port
    /// </summary>
    /// <param name="aName">Port name</param>
    void SetPortName(string aName);

    /// <summary>
    /// Get names of ports
    /// </summary>
    /// <returns>List of ports in system</returns>
    string[] GetPortNames();

    /// <summary>
    /// Check if connected
    /// </summary>
    bool Connected { get; }

    /// <summary>
    /// Connect to port
    /// </summary>
    /// <returns>True if connected sucessfully</returns>
    /// <remarks>
    /// Opening a port that is already open may throw InvalidOperationException.
    /// </remarks>
    bool Connect();

    /// <summary>
    /// Disconnect from port
    /// </summary>
    void Disconnect();

    /// <summary>
    /// Clear incoming data buffer
    /// </summary>
    void Flush();

    /// <summary>
    /// Set timeout for read and write operations
    /// </summary>
    /// <param name="aTimeOut">Timeout in ms</param>
    void SetTimeOut(int aTimeOut);

    /// <summary>
    /// Read string terminated by CRLF
    /// </summary>
    /// <param name="data">Read Data</param>
    /// <returns>True on success</returns>
    /// <remarks>
    /// Returns false on failure. data holds one received line.
    /// </remarks>
    bool Read(out string data);

    /// <summary>
    /// Read single byte
    /// </summary>
    /// <returns>Read data</returns>
    byte ReadByte();

    /// <summary>
    /// Read single character
    /// </summary>
    /// <returns>Read data</returns>
    char ReadChar();

    /// <summary>
    /// Send data
    /// </summary>
    /// <param name="Str">Data to send</param>
    void Send(string Str);
  }
}
