using System.Text;


namespace Janus.Comms
{
	public class Comms
	{
		/// <summary>
		/// Sets the encoding for reading and parsing bytes as a string. 
		/// </summary>
		public static readonly Encoding BYTE_ENCODING = Encoding.GetEncoding(28591);   // LATIN1 one-to-one encoding				

		

		/// <summary>
		/// Create Communication
		/// </summary>
		public Comms()
		{
		}

	}
}
