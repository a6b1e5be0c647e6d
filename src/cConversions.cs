using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OBROLIAUtils
{
	/// <summary>
	/// Conversions between .NET strings and the NUL-terminated UTF-8 buffers that the native SQLite
	/// library reads and returns.
	/// </summary>
	public static class cConversions
	{
		/// <summary>
		/// Copies a string into unmanaged memory as NUL-terminated UTF-8. The buffer is released with
		/// HeapFree( GetProcessHeap() , 0 , buffer ).
		/// </summary>
		/// <param name="sText">Texte à convertir</param>
		/// <returns>Adresse du buffer</returns>
		public static IntPtr sysStringToPointer( string sText )
		{
			byte[] aBytes = Encoding.UTF8.GetBytes( sText + "\0" );
			IntPtr pBuffer = Marshal.AllocHGlobal( aBytes.Length );
			Marshal.Copy( aBytes , 0 , pBuffer , aBytes.Length );
			return pBuffer;
		}

		/// <summary>
		/// Length in bytes of a NUL-terminated buffer, without the NUL.
		/// </summary>
		/// <param name="pBuffer">Adresse du buffer</param>
		/// <returns>Nombre d'octets</returns>
		public static int sysGetPointerLenght( IntPtr pBuffer )
		{
			int iLength = 0;
			while ( Marshal.ReadByte( pBuffer , iLength ) != 0 )
			{
				iLength++;
			}
			return iLength;
		}

		/// <summary>
		/// Reads the NUL-terminated UTF-8 string at a pointer returned by SQLite.
		/// </summary>
		/// <param name="pBuffer">Adresse du texte</param>
		/// <returns>Texte lu</returns>
		public static string sysPointerToString( IntPtr pBuffer )
		{
			return Marshal.PtrToStringUTF8( pBuffer );
		}

		/// <summary>
		/// Copies the bytes at a pointer returned by SQLite, such as a BLOB, into a new array.
		/// </summary>
		/// <param name="pBuffer">Adresse des octets</param>
		/// <param name="iLength">Nombre d'octets</param>
		/// <returns>Octets lus</returns>
		public static byte[] sysPointerToBytes( IntPtr pBuffer , int iLength )
		{
			byte[] aBytes = new byte[iLength];
			if ( iLength > 0 ) Marshal.Copy( pBuffer , aBytes , 0 , iLength );
			return aBytes;
		}

		/// <summary>
		/// Handle of the allocator used by sysStringToPointer, to be passed to HeapFree.
		/// </summary>
		/// <returns>Handle de l'allocateur</returns>
		public static IntPtr GetProcessHeap()
		{
			return IntPtr.Zero;
		}

		/// <summary>
		/// Releases a buffer made by sysStringToPointer.
		/// </summary>
		/// <param name="hHeap">Handle rendu par GetProcessHeap</param>
		/// <param name="iFlags">Non utilisé</param>
		/// <param name="pBlock">Buffer à libérer</param>
		/// <returns>true</returns>
		public static bool HeapFree( IntPtr hHeap , int iFlags , IntPtr pBlock )
		{
			Marshal.FreeHGlobal( pBlock );
			return true;
		}
	}
}
