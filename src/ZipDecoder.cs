using System;
using System.IO;


namespace UCUpdater
{
	static class ZipDecoder
	{
		/// <summary>
		/// decodes file (if exist compressed)
		/// </summary>
		/// <param name="_inStream">inputstream</param>
		/// <param name="_outStream">outputstream</param>
		/// <returns>
		/// if return is false, refer to code log.
		/// if return is true, decodeing is completed.
		/// </returns>
		public static bool Decode(Stream _inStream, Stream _outStream)
		{
			// Only ApplicationException becomes false. Any other exception thrown while decoding
			// reaches the caller, whose finally blocks must still clean up.
			try
			{
				Lip.CompressHandler.Decoding(_inStream, _outStream);
			}
			catch (ApplicationException exception)
			{
				if (null != exception)
				{
					if (!String.IsNullOrEmpty(exception.Message))
					{
						Lip.DebugLog.Write("Decode Exception : " + exception.Message);
					}
				}
				return false;
			}

			return true;
		}
	}
} //!< namespace UCUpdater
