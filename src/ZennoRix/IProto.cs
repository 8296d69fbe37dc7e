using System;

namespace ZennoRix
{
	public delegate void NewData(Int32 aBytes);

	public class EFTDIException : Exception
  {
    public EFTDIException(string aMes) : base(aMes)
    {
    }
  }

	public interface IProto : IDisposable
	{
		event NewData OnNewData;
		string[] GetPortNames();
		void SetPortName(string aName);
		bool Connected { get;}
		/// <summary>
		/// Opening a port that is already open may throw InvalidOperationException.
		/// </summary>
		bool Connect();
		void Disconnect();
		void Flush();
		/// <summary>
		/// Returns false on failure. Str holds one received line.
		/// </summary>
		bool Read(out string Str);
		Byte ReadByte();
		Char ReadChar();
		void Send(string Str);
		void SetTimeOut(Int32 aTimeOut);
	}
}
