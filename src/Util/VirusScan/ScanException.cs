using System;
using JALMENIA.ApplicationStandard.Util.VirusScan;

namespace JALMENIA.ApplicationStandard.Util.VirusScan
{  
    /// <summary>
    /// Description of ScanException.
    /// </summary>
    public class ScanException : System.Exception
    {

		private ScanResult _scanResult;
		/// <summary>
		/// Gets or sets the scan result.
		/// </summary>
		/// <value>The result.</value>
		public ScanResult Result
		{
			get { return _scanResult; }
			set { _scanResult = value; }
		}

		/// <summary>
		/// Initializes a new instance of the ScanException class.
		/// </summary>
		public ScanException()
		{
		}
		
		/// <summary>
		/// Initializes a new instance of the ScanException class.
		/// </summary>
		/// <param name="scanResult">Scan Result </param>
		public ScanException(ScanResult scanResult)
		{
			Result = scanResult;
		}
		
		public override string Message
		{
			get 
			{ 
				// The message pairs the numeric code with its enum name, for example "3 - Error"
				// style; a value outside the enum prints its number twice.
				return ((int)Result).ToString() +" - "+Result.ToString() ;
			}
		}

    }
}
