using System;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace ZennoRix
{
  /// <summary>
  /// LabStasher communication layer for RS232 communication
  /// </summary>
  public class ProtoRS232 : IProto
  {
    /// <summary>
    /// Event on data reception
    /// </summary>
    public event NewData OnNewData
    {
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { onNewData += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { onNewData -= value; }
    }

    /// <summary>
    /// Set COM port name
    /// </summary>
    /// <param name="aName">port name</param>
    public void SetPortName(string aName)
    {
      // The port set before is closed and released first.
      if (port != null)
        port.Dispose();
      //using SerialPort components
      port = new SerialPort(aName);
      // ReadLine and WriteLine split on CR alone, so an LF sent after the CR stays in the buffer
      // and becomes the first character of the next line.
      port.NewLine = "\r";
      //set defaut encodinf format - klidne by slo i Unicode
      // pro LabStasher ale mozna libovolne 8-bitove kodovani
      port.Encoding = Encoding.Default;
      // Each call builds a new SerialPort, so a baud rate or timeout set earlier is lost. Call
      // this before any other setter.
      port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// Set BAUD rate
    /// </summary>
    /// <param name="aBaudRate">Baud rate</param>
    public void SetBaudRate(int aBaudRate)
    {
      // This needs SetPortName first, or port is null and the call throws.
      port.BaudRate = aBaudRate;
    }

    /// <summary>
    /// Finalizator
    /// </summary>
    ~ProtoRS232()
    {
      this.Dispose();
    }

    /// <summary>
    /// IDiposable
    /// </summary>
    public void Dispose()
    {
      //close port if opened
      try
      {
        // portStream stays null until Connect has run, and the empty catch covers that case.
        portStream.Close();
      }
      catch { } //catch null ptr

      //dipose port
      if (port != null)
        port.Dispose();
    }

    //generate event when data received
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      // This runs on a SerialPort worker thread, not the caller's. BytesToRead is read again for
      // the argument, so the count passed may be larger than the one checked. The handlers are
      // copied first, so one removed meanwhile does not leave a null to invoke.
      NewData handlers = onNewData;
      if ((handlers != null) && (port.BytesToRead > 0))
        //invoke only for non zero
        handlers.Invoke(port.BytesToRead);
    }

    /// <summary>
    /// Check if port is open
    /// </summary>
    public bool Connected
    {
      // This throws NullReferenceException if SetPortName was never called.
      get { return port.IsOpen; }
    }

    /// <summary>
    /// Open port - in RS232 it is simillar like open "FILE" for filelike devices
    /// </summary>
    /// <returns>True on success or exception</returns>
    public bool Connect()
    {
      // Open throws on failure, so true is returned only when the port really opened.
      port.Open();
      portStream = port.BaseStream;
      return true;
    }

    /// <summary>
    /// Close port
    /// </summary>
    public void Disconnect()
    {
      port.Close();
    }

    /// <summary>
    /// Clear read buffer
    /// </summary>
    public void Flush()
    {
      //if open - purge buffer
      if (Connected)
        port.DiscardInBuffer();
    }

    /// <summary>
    /// Set timeout for blocke read operatiojn
    /// </summary>
    /// <param name="aTimeOut">timeout in ms</param>
    public void SetTimeOut(int aTimeOut)
    {
      // Only the read timeout is set, and WriteTimeout keeps its SerialPort default.
      port.ReadTimeout = aTimeOut;
    }

    /// <summary>
    /// Read data
    /// </summary>
    /// <param name="data">read data</param>
    /// <returns>true on success</returns>
    public bool Read(out string data)
    {
      //if not open, open port first
      if (!Connected)
        port.Open();

      //read one line according to configuration
      data = port.ReadLine();
      // Failures such as TimeoutException reach the caller as exceptions, so false is never
      // returned.
      return true;
    }

    /// <summary>
    /// Read byte
    /// </summary>
    /// <returns>Read byte</returns>
    public byte ReadByte()
    { return (byte) port.ReadByte(); }

    /// <summary>
    /// Read character
    /// </summary>
    /// <returns>Read character</returns>
    public char ReadChar()
    { return (char) port.ReadChar(); }

    /// <summary>
    /// Send data
    /// </summary>
    /// <param name="Str">data to send</param>
    public void Send(string Str)
    {
      //exclusive access
      lock (semSend)
      {
        //open if necessary
        if (!Connected)
          port.Open();

        //write
        port.Write(Str);
      }
    }
    
    /// <summary>
    /// Get system dependent names of available RS232 ports
    /// </summary>
    /// <returns>Names list</returns>
    public string[] GetPortNames()
    {
      //use buildin function
      return SerialPort.GetPortNames();
    }

    private static object semRead = new Object();
    /// <summary>
    /// The lock object is static, so sends from every ProtoRS232 instance are serialised, not just
    /// sends to this port.
    /// </summary>
    private static object semSend = new Object();
    private SerialPort port;
    private Stream portStream;
    private NewData onNewData;
  }
}
