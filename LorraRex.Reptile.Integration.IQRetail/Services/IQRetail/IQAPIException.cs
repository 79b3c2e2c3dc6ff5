/*
 * Exception that carries an IQ error code and its error text; its ToString returns only those two
 * values, without the message or stack trace the base Exception would include.
 */
using System;

namespace LorraRex.Reptile.Integration.IQRetail.Services.IQRetail
{
	class IQAPIException : Exception
	{
		public int IQErrorCode { get; private set; }
		public String IQErrorString { get; private set; }

		public IQAPIException(int iqErrorCode, String iqErrorString)
		{
			IQErrorCode = iqErrorCode;
			IQErrorString = iqErrorString;
		}
		
		public override String ToString()
		{
			return "Code: " + IQErrorCode + "  IQErrorString: " + IQErrorString;
		}
	}
}
