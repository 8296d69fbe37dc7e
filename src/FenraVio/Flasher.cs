/*
 * Flashes a firmware image into a device's bootloader over an IProto line link and reports
 * progress, errors and completion through three events. Write stores the image and runs
 * WriteRoutine on a pool thread. WriteRoutine connects if needed and uses PrepareDevice to reach
 * bootloader mode. It then erases the chip with EraseChip and sends the image in blocks of at most
 * 1024 bytes through WriteBlock, each as uuencoded lines with checksums. WriteCompleted then
 * raises OnComplete with LastWriteSuccess, which WriteRoutine sets. Every reply is read as one
 * line through ReadString, which strips CR and LF.
 */
using System;
using System.Threading;

namespace FenraVio
{
	//Привязка к новой либе (используя общий интерфейс)
	public partial class Flasher
	{
		public delegate void ErrorHandler(string Error);
		public delegate void FlashingProgress(Int32 TotalBytes, Int32 Left);
		public delegate void OpCompletedDelegate(bool result);
		
		/// <summary>
		/// Upper bound on a block in bytes; a final block shorter than this is a multiple of 8.
		/// </summary>
		private const Int32 WriteBlockSize = 1024; //В байтах


		//Данные протокола
		private ZennoRix.IProto proto;
		private Byte[] mDataToWrite;
		/// <summary>
		/// Base address; each block's offset is added to it to form the address in the W command.
		/// </summary>
		private Int32 ROMAddr;
		private FlashingProgress _FlashProgress;
		private OpCompletedDelegate _OnComplete;
		private ErrorHandler _OnExcept;

		public event FlashingProgress OnFlashProgress
		{
			add
			{
				_FlashProgress += value;
			}
			remove
			{
				_FlashProgress -= value;
			}
		}
		public event OpCompletedDelegate OnComplete
		{
			add
			{
				_OnComplete += value;
			}
			remove
			{
				_OnComplete -= value;
			}
		}
		public event ErrorHandler OnError
		{
			add
			{
				_OnExcept += value;
			}
			remove
			{
				_OnExcept -= value;
			}
		}

		//Последняя запись оказалась успешной
		private bool LastWriteSuccess = true;
		
		private delegate void WrittingDelegate();

		public Flasher()
		{
		}
		
		/// <summary>
		/// Must be called before any other method, since they all use proto. An
		/// InvalidOperationException from Connect is ignored, so a port that is already open is
		/// accepted; the 500 ms timeout is set either way.
		/// </summary>
		public void SetProto(ZennoRix.IProto aNewProto)
		{
			proto = aNewProto;	
			
			try
			{
				proto.Connect();
		  }
		  catch(InvalidOperationException)
		  {
		  }

			proto.SetTimeOut(500);
		}
		
		/// <summary>
		/// Any exception from Disconnect is swallowed.
		/// </summary>
		public void Close()
		{
		  try
		  {
			  proto.Disconnect();
		  }
		  catch
		  {
		  };
		}
		
		/// <summary>
		/// Returns at once; the outcome arrives only through OnComplete and OnError. WriteRoutine
		/// reads mDataToWrite only after the device has been prepared and erased.
		/// </summary>
		public void Write(Byte[] aData)
		{
			mDataToWrite = aData;
			WrittingDelegate DoWritting = new WrittingDelegate(WriteRoutine);
			AsyncCallback callback = new AsyncCallback(WriteCompleted);
			// Runs WriteRoutine on a pool thread. WriteCompleted then raises OnComplete on that
			// thread, not the caller's, and ends the call through the delegate passed as its state.
			DoWritting.BeginInvoke(callback, DoWritting);
		}

		#region Information
		/// <summary>
		/// Connects only if not already connected, and restores that state before returning. The
		/// echo of "\r" is flushed before "V" is sent. For a reply "Bootloader for X: 1.2",
		/// IndexOf(':') + 2 skips the colon and the space, giving "1.2"; an unmatched reply gives
		/// "".
		/// </summary>
		public string BLVersion(string aDeviceName)
		{
			string Result = "";
			bool InitialState = proto.Connected; //Исходное состояние
			
			if (!InitialState)
			  proto.Connect();

			proto.Send("\r"); //Переводим в командный режим
			Thread.Sleep(100);
			proto.Flush();
			proto.Send("V\r");
			string ResultStr = ReadString();

			if (ResultStr.StartsWith("Bootloader for " + aDeviceName))
			{
				Result = ResultStr.Substring(ResultStr.IndexOf(':') + 2);
			}

			if (!InitialState)
			  proto.Disconnect();

			return Result;
		}

		/// <summary>
		/// Always returns 0.
		/// </summary>
		public UInt32 FirmwareVersion()
		{
			return 0;
		}

		#endregion

		#region Private routines

			#region Progress notifying
			private void NotifyProgreesChanged(Int32 TotalBytes, Int32 Left)
			{
				if (_FlashProgress != null)
				{
					_FlashProgress(TotalBytes, Left);
				}
			}
		
		/// <summary>
		/// EndInvoke rethrows any exception that escaped WriteRoutine and reports it through
		/// OnError. OnComplete still fires afterwards with LastWriteSuccess.
		/// </summary>
		private void WriteCompleted(IAsyncResult result)
		{
			try
			{
				((WrittingDelegate)result.AsyncState).EndInvoke(result);
			}
			catch (Exception e)
			{
				if (_OnExcept != null)
				{
					_OnExcept("Сбой связи с устройством: " + e.Message);
				}
			}

			if (_OnComplete != null)
			{
				_OnComplete(LastWriteSuccess);
			}
		}
			#endregion

			#region Error conv
			private void ErrorComm()
			{
				if (_OnExcept != null)
				{
					_OnExcept("Возникла ошибка при работе с последовательным портом!");
				}
			}
		
			private void ErrorIdenitification()
			{
				if (_OnExcept != null)
				{
					_OnExcept("Неверный ответ контроллера!");
				}
			}
		
			private void ErrorISP(string Code)
			{
				if (_OnExcept != null)
				{
					_OnExcept("Ошибка номер " + Code + "!");
				}
			}
			#endregion
			
			#region Erase info
			/// <summary>
			/// The device answers "0" on success; any other line is passed to ErrorISP as the error
			/// code.
			/// </summary>
			private bool EraseChip()
			{
				string readed_data = "";
				proto.Send("E\r");//Стираем всё
				if ((readed_data = ReadString()) != "0")
				{
					ErrorISP(readed_data);

					return false;
				};
				return true;
			}
			#endregion
		
			#region Info on flashing
		/// <summary>
		/// The W command must be acknowledged with "0". The data is then sent up to three times
		/// while the device answers "RESEND", and only "OK" counts as success. With three RESEND
		/// replies, resend_count runs 3→2→1→0, and the result is false.
		/// </summary>
		private bool WriteBlock(UInt32 ROMAddr, Byte[] aData, Int32 aDataOfs, Int32 aSize)
		{
			string readed_data = "";
			proto.Send("W " + ROMAddr.ToString() + " " + aSize.ToString() + "\r");
			if ((readed_data = ReadString()) != "0")
			{
				ErrorISP(readed_data);

				return false;
			};
			int resend_count = 3;
			do
			{
				UUDump(aData, aDataOfs, aSize);
				readed_data = ReadString();
				if (readed_data != "RESEND")
					break;
			}
			while (--resend_count != 0);

			return (readed_data == "OK");
		}

		private void WriteRoutine()
		{
			// Cleared first, so returning early after PrepareDevice or EraseChip fails reports
			// failure.
			LastWriteSuccess = false;
			bool InitialState = proto.Connected;

			if (!InitialState)
			  proto.Connect();

			if (!PrepareDevice())
			{
				if (!InitialState)
				  proto.Disconnect();
				return;
			}

			if (!EraseChip())
			{
				if (!InitialState)
				  proto.Disconnect();
				return;
			}

			// The blocks are written from a copy, so a later call to Write does not change the
			// data being sent. The copy is padded with zeros to a multiple of 8 bytes, so the last
			// bytes of any image go out in the last block.
			Byte[] DataCopy = (Byte[])mDataToWrite.Clone();
			Array.Resize(ref DataCopy, (DataCopy.Length + 7) / 8 * 8);
			Int32 BytesLeft = DataCopy.Length;
			Int32 DataOfs = 0;
			bool Err = false;
			try
			{
				// The length is a multiple of 8, so the loop ends with BytesLeft at 0. For 2050
				// bytes, the padded size is 2056, sent as blocks of 1024, 1024 and 8.
				while (!Err && BytesLeft > 7)
				{
					Int32 SizeToWrite =
						(BytesLeft > WriteBlockSize) ? WriteBlockSize : 8 * (BytesLeft / 8);
					 

					// Reported before each block with the bytes not yet sent.
					NotifyProgreesChanged(DataCopy.Length, BytesLeft);


					Err = !WriteBlock((UInt32)(ROMAddr + DataOfs), DataCopy, DataOfs, SizeToWrite);

					BytesLeft -= SizeToWrite;
					DataOfs += SizeToWrite;
				}
				NotifyProgreesChanged(DataCopy.Length, 0);
				// Start is sent only if every block was accepted.
				if (!Err)
					proto.Send("S\r"); //Старт, причём не важно какой адрес.
			}
			catch (Exception e)
			{
				Err = true;
				if (_OnExcept != null)
				{
					_OnExcept("Сбой связи с устройством: " + e.Message);
				}
			}
			finally
			{
				if (!InitialState)
				  proto.Disconnect();
				// Reports Left equal to TotalBytes whether or not the write succeeded.
				NotifyProgreesChanged(DataCopy.Length, DataCopy.Length);
				LastWriteSuccess = !Err;
			}
		}
		
		#endregion

		#region READ/WRITE
		/// <summary>
		/// The second ReadString discards a further line, and any exception from it is ignored. A
		/// reply starting with "MelriTo" makes the device switch with "Bootloader", wait 500 ms and
		/// answer "V" again. Only a final reply starting with "Bootloader" succeeds. On an
		/// exception the port is closed regardless of its initial state.
		/// </summary>
		private bool PrepareDevice()
		{
			try
			{
				proto.Flush();
				proto.Send("V\r");
				string ReadResult = ReadString();

				try
				{
					ReadString();
				}
				catch
				{
				}

				if (ReadResult.StartsWith("MelriTo"))
				{
					proto.Flush();
					proto.Send("Bootloader\r");
					
					Thread.Sleep(500);
					
					proto.Send("V\r");

					ReadResult = ReadString();
					
					try
					{
						ReadString();
					}
					catch
					{
					}
					
					
				}
				
				if (ReadResult.StartsWith("Bootloader"))
				  return true;
				
				ErrorIdenitification();
				return false;

			}
			catch (Exception e)
			{
				proto.Disconnect();
				if (_OnExcept != null)
				{
					_OnExcept(e.Message);
				}
				return false;
			}
		}
		#endregion
		#endregion

		#region ProtocolHelps

		#region Работа с кодированием данных
		/// <summary>
		/// Maps each byte to the char with the same code, so values 0–255 keep their value.
		/// </summary>
		private string array2str(byte[] buf)
		{
			string Result = "";
			for (int i = 0; i < buf.Length; i++)
			{
				Result = Result + (char)(buf[i]);
			}
			return Result;
		}


		/// <summary>
		/// Keeps the low 6 bits and adds 0x20, except that 0 maps to 96 rather than space. For
		/// example, 45 gives 77 ('M').
		/// </summary>
		private Byte uuencode(UInt32 arg)
		{
			byte result = (byte)((arg) & 0x3F);
			if (result == 0)
				return (byte)96;
			else
				return (byte)(result + 0x20);
		}

		/// <summary>
		/// The checksum goes out as a decimal line.
		/// </summary>
		private void SendCheckSum(UInt32 Chk)
		{
		  proto.Send(Chk.ToString() + "\r");
		}

		/// <summary>
		/// One length char plus four chars per three input bytes: 45 bytes give 61 chars. The bits
		/// shifted above 6 are dropped by the mask in uuencode.
		/// </summary>
		private void SendUULine(Byte[] aData, UInt32 aDataOfs, UInt32 aSize)
		{
			Byte[] Line = new Byte[1 + 4 * ((aSize + 2) / 3)];
			Line[0] = uuencode(aSize);
			for (UInt32 i = 0; i < aSize; i += 3)
			{
				// A last group short of three bytes is padded with zeros: nothing past aSize is read.
				UInt32 b0 = aData[aDataOfs + i];
				UInt32 b1 = (i + 1 < aSize) ? aData[aDataOfs + i + 1] : 0u;
				UInt32 b2 = (i + 2 < aSize) ? aData[aDataOfs + i + 2] : 0u;
				UInt32 Pos = 1 + 4 * (i / 3);
				Line[Pos] = uuencode(b0 >> 2);
				Line[Pos + 1] = uuencode((b0 << 4) | (b1 >> 4));
				Line[Pos + 2] = uuencode((b1 << 2) | (b2 >> 6));
				Line[Pos + 3] = uuencode(b2);
			}
			proto.Send(array2str(Line) + "\r");
		}
		
		private void UUDump(Byte[] aData, Int32 aDataOfs, Int32 aSize)
		{
			UInt32 Rows = 0;
			UInt32 BytesLeft = (UInt32)aSize;
			UInt32 CheckSum = 0;
			while(BytesLeft != 0)
			{
				UInt32 BytesToSend = (BytesLeft > 45) ? 45 : BytesLeft;

				for ( UInt32 i = 0; i < BytesToSend; i++)
				{
				  CheckSum = CheckSum + aData[aDataOfs + 45 * Rows + i];
				}

				SendUULine(aData, (UInt32)(aDataOfs + 45*Rows), BytesToSend);

				BytesLeft -= BytesToSend;
				if (((Rows + 1) % 20 == 0)|| (BytesLeft == 0))
				{
					SendCheckSum(CheckSum);
					CheckSum = 0;
				}
				Rows++;
			}
		}
		#endregion

		private string ClearCRLF(string aStr)
		{
			aStr = aStr.Replace("\r", "");
			return aStr.Replace("\n", "");
		}

		/// <summary>
		/// On a failed read the error goes to OnError, but the text is still returned with CR and
		/// LF removed, and callers compare it with the reply they expect.
		/// </summary>
		private string ReadString()
		{
			string Result = "";
			
			if (!proto.Read(out Result))
		  {
			  ErrorComm();
		  }
  
		  return ClearCRLF(Result);
		}

		#endregion
	}
}
