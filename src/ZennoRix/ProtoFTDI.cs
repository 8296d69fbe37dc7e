using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZennoRix
{
  /// <summary>
  /// Implements communication over FTDI USB converter
  /// </summary>
  public class ProtoFTDI : IProto
  {
    /// <summary>
    /// Event on data reception
    /// </summary>
    public event NewData OnNewData
    {
      // Synchronized locks the instance, so a concurrent add and remove cannot drop a handler.
      [MethodImpl(MethodImplOptions.Synchronized)]
      add { mOnNewData += value; }
      [MethodImpl(MethodImplOptions.Synchronized)]
      remove { mOnNewData -= value; }
    }

    /// <summary>
    /// constructor
    /// </summary>
    public unsafe ProtoFTDI()
    {
      // A null handle means closed. IsOpen, Disconnect, SetTimeOut, reads and writes all test for
      // it.
      mFTDIData.mHandle = null;
    }

    /// <summary>
    /// Set name of port
    /// </summary>
    /// <param name="aName">Name of port</param>
    public void SetPortName(string aName)
    {
      // The name is looked up in the tables filled by GetPortNames, so that must run first. An
      // unknown name leaves an empty serial.
      mPortSerial = GetSerial(aName);
    }

    /// <summary>
    /// Set name of port by serial
    /// </summary>
    /// <param name="aName"></param>
    public void SetPortNameBySerial(string aName)
    {
      // This skips the lookup, so GetPortNames need not have run.
      mPortSerial = aName;
    }

    /// <summary>
    /// Destructor
    /// </summary>
    ~ProtoFTDI()
    {
      // Dispose swallows exceptions from Disconnect, so the finalizer never throws.
      this.Dispose();
    }

    /// <summary>
    /// IDispose
    /// </summary>
    public void Dispose()
    {
      //try close device
      try { this.Disconnect(); }
      catch { } //catch null ptr
    }    

    /// <summary>
    /// Get list of available FTDI devices
    /// </summary>
    /// <returns></returns>
    public unsafe string[] GetPortNames()
    {
      uint result;
      // This is returned unchanged when the device count cannot be read, so a failure looks the
      // same as no devices.
      string[] names = new string[0];

      //enumerate devices
      //can provide additional information, but we use defauls
      //getting descriptions after each listing operation can
      //bring racing conditions

      //get number of devices attached
      uint dwCount;
      // With FT_LIST_NUMBER_ONLY the first argument is a pointer that receives the device count.
      result = FT_ListDevices(&dwCount, null, FT_LIST_NUMBER_ONLY);

      //if device available
      if (result == (uint) FT_RESULTS.FT_OK)
      {
        //allocate desc. array
        mFTDIDesc = new string[dwCount];
        // These tables are replaced on every call, and GetSerial matches only against the latest
        // listing.
        mFTDISerials = new string[dwCount];
        names = new string[dwCount];        

        //foreach device
        for (uint i = 0; (i < dwCount) && (result == (uint) FT_RESULTS.FT_OK); i++)
        {
          //alloc buffer
          char* pLocBuffer = (char*) Marshal.AllocHGlobal(128);

          //get description
          result = FT_ListDevices(i, pLocBuffer, FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION);
          // A failed description read throws. A failed serial read ends the loop instead, leaving
          // that entry's serial empty and later entries null.
          if (result == (uint) FT_RESULTS.FT_OK)
          {
            //save device description - eventualy for debug
            mFTDIDesc[i] = new string((sbyte*) pLocBuffer);

            //get serial number
            result = FT_ListDevices(i, pLocBuffer, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
            mFTDISerials[i] = (result == (uint) FT_RESULTS.FT_OK) ? new string((sbyte*) pLocBuffer) : "";
          }
          else //error
          {
            Marshal.FreeHGlobal((IntPtr) pLocBuffer);
            throw new EFTDIException("Error enumerating devices");
          }

          //create display name
          names[i] = CreateName(mFTDIDesc[i], mFTDISerials[i]);

          //free buffer
          Marshal.FreeHGlobal((IntPtr) pLocBuffer);
        } //foreach
      } //if device available

      //result
      return names;
    }

    /// <summary>
    /// Create name of port
    /// </summary>
    /// <param name="aDescr">Description</param>
    /// <param name="aSerial">SerialNunber</param>
    /// <returns>Generated name</returns>
    private string CreateName(string aDescr, string aSerial)
    {
      // Description "Meter" with serial "12AB" gives "Meter (12AB)". GetSerial depends on this
      // exact format.
      return aDescr + " (" + aSerial + ")";
    } 

    /// <summary>
    /// Get serial number of device with given name/fake name 
    /// </summary>
    /// <param name="aWholeName"></param>
    /// <returns></returns>
    private string GetSerial(string aWholeName)
    {
      // The first match wins when two entries produce the same display name.
      for (int i = 0; i < mFTDIDesc.Length; i++)
      {
        string wn = CreateName(mFTDIDesc[i], mFTDISerials[i]);
        if (wn == aWholeName)
        {
          //return serial
          return mFTDISerials[i];
        }
      }

      //not found
      return "";
    }

    /// <summary>
    /// Check if device is connected
    /// </summary>
    public bool Connected
    { get { return IsOpen(); } }

    /// <summary>
    /// Connect to FTDI o COM port
    /// </summary>
    /// <returns>true on sucess, false on fail</returns>
    public unsafe bool Connect()
    {
      //allocate and populate name
      byte* lpDevName = (byte*) Marshal.AllocHGlobal(64);

      //convert string to byte array
      int i;
      // Each char keeps only its low byte. The 64-byte buffer holds at most 63 characters plus the
      // terminator.
      for (i = 0; i < mPortSerial.Length; i++)
        lpDevName[i] = (byte) mPortSerial[i];

      //add terminator
      lpDevName[mPortSerial.Length] = 0x00;

      //try find and open device
      void* pHnd;
      uint result;
      // pHnd is written only when the open succeeds.
      result = FT_OpenEx(lpDevName, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER, &pHnd);

      //free name buffer
      Marshal.FreeHGlobal((IntPtr) lpDevName);

      if (result == (uint) FT_RESULTS.FT_OK)
      {
        // Every connect resets the timeouts to 500/50 ms, which replaces any earlier SetTimeOut
        // value.
        mFTDIData.mHandle = pHnd;
        //configure device - set timeouts
        if (FT_SetTimeouts(mFTDIData.mHandle, cReadTimeout, cWriteTimeout) != (uint) FT_RESULTS.FT_OK)
          throw new EFTDIException("Error configuring device");
      }

      //return result
      return mFTDIData.mHandle != null;
    }

    /// <summary>
    /// Disconnect (close) port
    /// </summary>
    public unsafe void Disconnect()
    {
      //stop if device not open
      if (mFTDIData.mHandle == null)
        return;

      //close device
      if (FT_Close(mFTDIData.mHandle) == (uint) FT_RESULTS.FT_OK)
        mFTDIData.mHandle = null;
      else //failed to close
        throw new EFTDIException("Error closing device");
    }

    /// <summary>
    /// Set timeout for blocking operations
    /// </summary>
    /// <param name="aTimeOut">timeout in ms</param> 
    public unsafe void SetTimeOut(int aTimeOut)
    {
      //device is opened?
      if (mFTDIData.mHandle == null)
        throw new EFTDIException("Configuring closed device");

      //set parameters
      if (FT_SetTimeouts(mFTDIData.mHandle, (uint) aTimeOut, cWriteTimeout) != (uint) FT_RESULTS.FT_OK)
        throw new EFTDIException("Error configuring device");
    }

    /// <summary>
    /// Get number of bytes in receive queue
    /// </summary>
    /// <returns>Number of bytes</returns>
    public unsafe uint RecvCount()
    {
      uint dwRxBytes;

      //read status
      if (FT_GetQueueStatus(mFTDIData.mHandle, &dwRxBytes) != (uint) FT_RESULTS.FT_OK)
        throw new EFTDIException("Status reading error");

      return dwRxBytes; 
    }

    /// <summary>
    /// Check if device/port is open
    /// </summary>
    /// <returns></returns>
    public unsafe bool IsOpen()
    {
      return mFTDIData.mHandle != null;
    }

    /// <summary>
    /// Purgu RX buffer
    /// </summary>
    public unsafe void Flush()
    {
      //must be open
      if (Connected)
      {
        // Only the receive queue is purged, and bytes waiting to be sent are kept.
        if (FT_Purge(mFTDIData.mHandle, FT_PURGE_RX) != (uint) FT_RESULTS.FT_OK)
          throw new EFTDIException("Internal communication error");
      }
    }    

    /// <summary>
    /// Read string
    /// </summary>
    /// <param name="data">read string</param>
    /// <returns>true fi read</returns> 
    public bool Read(out string data)
    {
      //read chars until CR
      data = "";
      // CR ends a line and is dropped. An LF is dropped wherever it comes, so the LF of a CRLF
      // line does not come back as an empty line. A timeout throws from ReadByte and loses the
      // partial line.
      for (char ch = ReadChar(); ch != '\r'; ch = ReadChar())
        if (ch != '\n')
          data += ch;

      return true;
    }    

    /// <summary>
    /// Read byte
    /// </summary>
    /// <returns>read byte</returns>
    public unsafe byte ReadByte()
    {
      byte bufch;
      uint dwBytesRead;

      //must be open
      if (mFTDIData.mHandle == null)
        throw new EFTDIException("Reading from closed device");

      //get character
      if (FT_Read(mFTDIData.mHandle, &bufch, 1, &dwBytesRead) != (uint) FT_RESULTS.FT_OK)
        throw new EFTDIException("Read error");

      //recveived at least 1 char
      if (dwBytesRead == 0)
        throw new EFTDIException("No data received");

      return bufch;
    }

    /// <summary>
    /// Read char
    /// </summary>
    /// <returns>read char</returns>
    public char ReadChar()
    {
      // Each byte becomes the char with the same code, so 0x41 gives 'A' and 0xE9 gives 'é'.
      return (char) ReadByte();
    }

    /// <summary>
    /// Send data
    /// </summary>
    /// <param name="Str">data to send</param>
    public unsafe void Send(string Str)
    {
      //must be open
      if (mFTDIData.mHandle == null)
        throw new EFTDIException("Writing to closed device");

      //convert string to byte array
      byte* bytes = (byte*) Marshal.AllocHGlobal(Str.Length);
      // Each char is cut to its low byte, so U+00E9 becomes 0xE9 and U+0141 becomes 0x41.
      char[] chars = Str.ToCharArray();
      int i;
      for (i = 0; i < chars.Length; i++)
        bytes[i] = (byte) chars[i];

      //send data and get no. of bytes sent
      uint dwBytesWritten;
      uint writeResult = FT_Write(mFTDIData.mHandle, bytes, (uint) chars.Length, &dwBytesWritten);

      //free data buffer
      Marshal.FreeHGlobal((IntPtr) bytes);

      // The buffer is already freed, so throwing here does not leak it.
      if (writeResult != (uint) FT_RESULTS.FT_OK)
        throw new EFTDIException("Error writting to the device");

      //test if all bytes are writen
      if (dwBytesWritten != (uint) chars.Length)
        throw new EFTDIException("Error writting to the device");
    }

    /// <summary>
    /// FT function results
    /// </summary>
    private enum FT_RESULTS
    {
      /// <summary>
      /// Order matters because members number from 0 upward, so FT_OK is 0, the value that the FT
      /// functions return on success.
      /// </summary>
      FT_OK,
      FT_INVALID_HANDLE,
      FT_DEVICE_NOT_FOUND,
      FT_DEVICE_NOT_OPENED,
      FT_IO_ERROR,
      FT_INSUFFICIENT_RESOURCES,
      FT_INVALID_PARAMETER,
      FT_INVALID_BAUD_RATE,
      FT_DEVICE_NOT_OPENED_FOR_ERASE,
      FT_DEVICE_NOT_OPENED_FOR_WRITE,
      FT_FAILED_TO_WRITE_DEVICE,
      FT_EEPROM_READ_FAILED,
      FT_EEPROM_WRITE_FAILED,
      FT_EEPROM_ERASE_FAILED,
      FT_EEPROM_NOT_PRESENT,
      FT_EEPROM_NOT_PROGRAMMED,
      FT_INVALID_ARGS,
      FT_NOT_SUPPORTED,
      FT_OTHER_ERROR
    };

    /// <summary>
    /// Emum devices
    /// </summary>
    [DllImport("FTD2XX.dll")]
    unsafe private static extern uint FT_ListDevices(uint pvArg1, void* pvArg2, uint dwFlags);

    //for listing
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_ListDevices(void* pvArg1, void* pvArg2, uint dwFlags);

    /// <summary>
    /// Parameters for listing and openning
    /// </summary>
    private const uint FT_LIST_NUMBER_ONLY = 0x80000000;
    /// <summary>
    /// Flags are ORed together. Listing flags sit in the high bits and open flags in the low bits,
    /// so they never overlap.
    /// </summary>
    private const uint FT_LIST_BY_INDEX = 0x40000000;
    private const uint FT_LIST_ALL = 0x20000000;

    /// <summary>
    /// Parameters for openning
    /// </summary>
    private const uint FT_OPEN_BY_SERIAL_NUMBER = 0x00000001;
    private const uint FT_OPEN_BY_DESCRIPTION = 0x00000002;

    /// <summary>
    /// Open device by index
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_Open(int deviceNumber, void** pHandle);

    //for opening
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_OpenEx(void* pArg1, uint Flags, void** pHandle);

    /// <summary>
    /// Close device
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_Close(void* ftHandle);

    /// <summary>
    /// Read data
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_Read(void* ftHandle, void* lpBuffer, uint nBufferSize, uint* lpBytesReturned);

    /// <summary>
    /// Write data
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_Write(void* ftHandle, void* lpBuffer, uint nBufferSize, uint* lpBytesWritten);

    /// <summary>
    /// Event related to receive buffer
    /// </summary>
    private const uint FT_EVENT_RXCHAR = 0x00000001;
    private const uint FT_EVENT_MODEM_STATUS = 0x00000002;

    /// <summary>
    /// Get no. of bytes in receive buffer
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_GetQueueStatus(void* ftHandle, uint* dwRxBytes);

    /// <summary>
    /// Set blcoking operations timeouts
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_SetTimeouts(void* ftHandle, uint ReadTimeout, uint WriteTimeout);

    /// <summary>
    /// Set device's baudrate
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_SetBaudRate(void* ftHandle, uint BaudRate);

    /// <summary>
    /// Purging parameters
    /// </summary>
    private const uint FT_PURGE_RX = 0x00000001;
    private const uint FT_PURGE_TX = 0x00000002;

    /// <summary>
    /// Purge TX &or RX buffer
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_Purge(void* ftHandle, uint dwMask);

    /// <summary>
    /// Set latency timer
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_SetLatencyTimer(void* ftHandle, Byte ucLatency);

    /// <summary>
    /// Set transfer parameters
    /// </summary>
    [DllImport("FTD2XX.dll")]
    private unsafe static extern uint FT_SetUSBParameters(void* ftHandle, uint ulInTransferSize, uint ulOutTransferSize);

    /// <summary>
    /// Device data
    /// </summary>
    private struct FTDIData
    {
      /// <summary>
      /// The handle is a raw void* so it can be passed straight to the FTD2XX functions.
      /// </summary>
      public unsafe void* mHandle; //device handle
    }

    private FTDIData mFTDIData; //device info    

    /// <summary>
    /// SetTimeOut can change the read timeout, but the write timeout always stays at 50 ms because
    /// SetTimeOut passes this value.
    /// </summary>
    private const int cReadTimeout = 500; //default timeout ms for read
    private const int cWriteTimeout = 50; //default timeout ms for write

    private string[] mFTDIDesc; //array for storing device's descriptions
    private string[] mFTDISerials; //array for storing device's serials
    private string mPortSerial; //selected port's serial number

    private NewData mOnNewData;
  };
}
