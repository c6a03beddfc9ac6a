/// Official API:
/// Encryptor.DecryptStream(fileStream, length, tempStream, streamInfo, version)
/// Encryptor.EncryptStream(tempStream, length, tempStream2, flushFinalBlock)
/// Encryptor.StoreFooter(tempStream2, length, fileAuxInfo, contentHash, tenantId)
/// Encryptor.IsEncrypted(fileStream, ref filterIDs)
/// Encryptor.LoadFooter(fileName, fileStream, tenantId)

using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Entities.Encryption
{

	#region main interface

	/// <summary>
	/// Encaspulates all internal Encr. encryptors and decryptors
	/// </summary>
	internal class Encryptor
	{
		/// <summary>
		/// Indexed by the version byte read from a file's footer. Entries 0 to 2 share one
		/// OldEncryptor instance and entry 3 is currentEncryptor, so the array length of 4 is also
		/// the first version that is rejected.
		/// </summary>
		IFileEncryptor[] encryptors;
		/// <summary>
		/// EncryptStream and StoreFooter always go through this instance, whatever version the file
		/// being read had.
		/// </summary>
		IFileEncryptor currentEncryptor;

		public Encryptor(string password)
		{

			IFileEncryptor ver2Enc = null, ver1Enc = null;
			// If OldEncryptor construction throws, entries 0 to 2 stay null. DecryptStream then
			// throws "No decryptor" for those versions, and IsEncrypted reports false for them.
			try
			{
				ver2Enc = new OldEncryptor(password);
				ver1Enc = ver2Enc;
			}
			catch { }

			//encr. version for new files
			currentEncryptor = new AggregateEncryptor(password);
			encryptors = new IFileEncryptor[] {
				ver1Enc, //file version 0
				ver2Enc, //file version 1
				ver2Enc, //file version 2
				currentEncryptor  //file version 3 -> AES256
			};
		}

		/// <summary>
		/// Dencrypts provided source stream to destination stream.
		/// If version is not provided, it first detects version of footer info
		/// </summary>
		/// <param name="sourceStream">Source stream</param>
		/// <param name="destinationStream">Destination stream</param>
		/// <param name="length">Expected source stream length</param>
		/// <param name="version">Encryption version</param>
		/// <param name="streamInfo">Currently used decryptor when accessing file encrypted and
		/// stored by the file system</param>
		/// <returns>Result reported by the decryptor</returns>
		public bool DecryptStream(Stream sourceStream, int length, Stream destinationStream,
			IStreamInformation streamInfo = null, int version = 3)
		{
			// Versions above 3 are rejected before indexing. The default of 3 routes to
			// currentEncryptor.
			if (version > encryptors.Length - 1)
				throw new Exception("Unsupported version of encrypted file");
			if (encryptors[version] == null)
				throw new Exception("No decryptor for encrypted file");
			return encryptors[version].DecryptStream(sourceStream, length,
				destinationStream, streamInfo);
		}

		public void EncryptStream(Stream sourceStream, int length, Stream destinationStream,
			bool flushFinalBlock)
		{
			currentEncryptor.EncryptStream(sourceStream, length, destinationStream,
				flushFinalBlock);
		}

		internal void StoreFooter(Stream stream, int length, List<int> filters,
			byte[] contentHash, int currentTenantId)
		{
			currentEncryptor.StoreFooter(stream, length, filters, contentHash, currentTenantId);
		}

		internal bool IsEncrypted(Stream stream, ref List<int> filters)
		{
			// Footer probing seeks to the end, so the position is saved here and restored in
			// finally. The caller's position survives even when reading throws.
			long fsp = stream.Position;
			try
			{
				int version = 0;
				if (!GetFooterVersion(stream, ref version))
					return false;
				if (encryptors[version] == null)
					return false;
				var footer = encryptors[version].LoadFooter(stream);
				// Filter ids are appended to the caller's list, which must be non-null; nothing is
				// cleared first.
				if ((footer != null) && (footer.FilterIds != null))
					filters.AddRange(footer.FilterIds);
				return footer != null;
			}
			finally
			{
				stream.Position = fsp;
			}
		}

		internal IEncryptionFooter LoadFooter(string fileName, Stream stream, int currentTenantId)
		{
			int version = 0;
			if (!GetFooterVersion(stream, ref version))
				throw new Exception(string.Format("File {0} is not encrypted", fileName));
			var footer = encryptors[version].LoadFooter(stream);
			if (footer == null)
				throw new Exception(string.Format("File {0} is not encrypted", fileName));
			// The tenant check applies only when both ids are positive. Current 7 with footer 9
			// throws, while current 7 with footer -1 (a footer without a tenant field) passes.
			if ((currentTenantId > 0) && (footer.TenantId > 0) && (currentTenantId != footer.TenantId))
				throw new EEncrDyDiffCustomerException(
					string.Format("File {0} is encrypted by different customer", fileName));
			return footer;
		}

		/// <summary>
		/// Reads the trailing four-byte footer size, jumps back that many bytes from the end and
		/// reads the version byte. Example: a Ver3 footer with two filter ids is 45 + 2*4 = 53
		/// bytes, so the version is the byte at end minus 53. A size below 41 or larger than the
		/// stream means there is no footer.
		/// </summary>
		private bool GetFooterVersion(Stream stream, ref int version)
		{
			using (AFBinaryReader reader = new AFBinaryReader(stream, true))
			{
				if (reader.BaseStream.Length < 4)
					return false;
				reader.BaseStream.Seek(-4, SeekOrigin.End);
				int footerSize = reader.ReadInt32();
				if (footerSize < 41)
					return false;
				if (reader.BaseStream.Length < footerSize)
					return false;
				reader.BaseStream.Seek(-footerSize, SeekOrigin.End);
				version = reader.ReadByte();
				// ReadByte yields 0 to 255, so only 0 to 3 pass; a stored 4 makes this return
				// false.
				return version < encryptors.Length;
			}
		}

		/// <summary>
		/// Builds a footer object without writing it. ver selects the encryptor, and OldEncryptor
		/// at versions 0 to 2 throws NotSupportedException.
		/// </summary>
		internal IEncryptionFooter BuildFooter(int ver, int length, List<int> filters,
			byte[] contentHash, int currentTenantId)
		{
			return encryptors[ver].BuildFooter(length, filters, contentHash, currentTenantId);
		}
	}

	#endregion

	#region encr v1 (main pwd access only)

	/// <summary>
	/// First version of file encryption
	/// </summary>
	internal class OldEncryptor : IFileEncryptor
	{
		/// <summary>
		/// Decrypt-only AES with a 256-bit key, 128-bit block, CFB mode and zero padding, serving
		/// footer versions 0 to 2 in Encryptor.
		/// </summary>
		private RijndaelManaged aes;

		public OldEncryptor(string password)
		{
			//password derive bytes object
			Rfc2898DeriveBytes derive =  new Rfc2898DeriveBytes(
				Encoding.UTF8.GetBytes(password),
				Utils.saltVer3, 50000);

			//setup encryptor
			aes = new RijndaelManaged();
			aes.KeySize = 256;
			aes.BlockSize = 128;
			aes.Padding = PaddingMode.Zeros;
			// The key is taken before the IV from the same PBKDF2 output, and this order decides
			// both values, so changing it would stop existing files from decrypting. Ver3Encryptor
			// and Ver4Encryptor derive the same way, which gives an identical key and IV for a
			// given password.
			aes.Key = derive.GetBytes(aes.KeySize / 8);
			aes.IV = derive.GetBytes(aes.BlockSize / 8);
			aes.Mode = CipherMode.CFB;
		}

		public void EncryptStream(Stream sourceStream, int length, Stream destinationStream,
			bool flushFinalBlock)
		{
			//never attempt to encrypt with this encryptor
			//only to decrypt old files
			throw new NotSupportedException("Encryption is not supported by this encryptor");
		}

		public bool DecryptStream(Stream sourceStream, int length, Stream destinationStream,
			IStreamInformation info = null)
		{
			// InternalDecryptStreamVer3 stops after length bytes, so bytes beyond them, such as an
			// appended footer, are not copied to the destination.
			using (ICryptoTransform decryptor = aes.CreateDecryptor())
			using (var cryptoStream = new AFCryptoStream(
				sourceStream, decryptor, CryptoStreamMode.Read, true, true))
				Utils.InternalDecryptStreamVer3(cryptoStream, sourceStream, length, destinationStream);

			return true;
		}


		public void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			throw new NotSupportedException("Storing footers is not supported by this encryptor");
		}

		public IEncryptionFooter LoadFooter(Stream stream)
		{
			// Old files share the Ver3 footer layout, so reading goes through the common helper.
			return Utils.LoadVer3Footer(stream);
		}

		public IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			throw new NotSupportedException("Building footers is not supported by this encryptor");
		}
	}

	#endregion

	#region encr. v3 footer

	/// <summary>
	/// Footer appended after the encrypted data. It holds a version byte, the plain length, an
	/// 8-byte signature, the tenant id, a filter count and the ids, a 20-byte content hash, and
	/// finally its own total size, which lets readers find it from the end.
	/// </summary>
	internal class Ver3FileFooter : IEncryptionFooter
	{
		public Ver3FileFooter()
		{
			RealVersion = 0;
			Length = 0;
			FilterIds = null;
			ContentHash = null;
			TenantId = -1;
		}

		/// <summary>
		/// Marks a footer as this layout; ReadFromStream rejects any other bytes at this position.
		/// </summary>
		public static byte[] cryptSignature = new byte[] { 0x5b, 0x42, 0x2e, 0xbd, 0xa8, 0x41, 0x27, 0x52 };

		/// <summary>
		/// 1 + 4 + 8 + 4 + 4 + 20 + 4 bytes when there are no filter ids.
		/// </summary>
		const int MinFooterSize = 45;
		const int ContentHashSize = 20;

		public void  WriteToStream(AFBinaryWriter writer)
		{
			// Seeking to the end first appends the footer after the data, wherever the writer
			// stood.
			writer.BaseStream.Seek(0, SeekOrigin.End);
			// The byte written is always 3, not RealVersion, so a footer read back reports 3 and
			// Encryptor routes it to currentEncryptor.
			writer.Write((byte)3);
			writer.Write(Length);
			writer.Write(cryptSignature);
			writer.Write(TenantId);
			if (FilterIds != null)
			{
				writer.Write(FilterIds.Count);
				foreach (int fid in FilterIds)
					writer.Write(fid);
			}
			else
				writer.Write(0);
			// ContentHash must be exactly 20 bytes, because the size written next assumes it. Any
			// other length points readers at the wrong byte for the version.
			writer.Write(ContentHash);
			// Example: three filter ids give 45 + 12 = 57.
			writer.Write(MinFooterSize+((FilterIds != null) ? (FilterIds.Count*4) : 0));

		}
		
		public bool ReadFromStream(AFBinaryReader reader)
		{
			if (reader.BaseStream.Length < 4)
				return false;
			reader.BaseStream.Seek(-4, SeekOrigin.End);
			FooterSize = reader.ReadInt32();
			// 41 is 45 minus the tenant field, which is the size of footers with RealVersion 0 or
			// 1, since they carry no tenant id.
			if (FooterSize < MinFooterSize-4)
				return false;
			if (reader.BaseStream.Length < FooterSize)
				return false;
			reader.BaseStream.Seek(-FooterSize, SeekOrigin.End);
			RealVersion = reader.ReadByte();
			Length = reader.ReadInt32();
			if (!reader.ReadBytes(8).SequenceEqual(cryptSignature))
				return false;
			// Only versions above 1 carry a tenant id. Older footers get -1, which the tenant
			// check in Encryptor.LoadFooter skips.
			if (RealVersion > 1)
				TenantId = reader.ReadInt32();
			else
				TenantId = -1;
			int filtersCnt = reader.ReadInt32();
			// A zero or negative count leaves FilterIds null rather than an empty list.
			if (filtersCnt > 0)
			{
				FilterIds = new List<int>();
				for (int i = 0; i < filtersCnt; i++)
					FilterIds.Add(reader.ReadInt32());
			}
			else
				FilterIds = null;
			ContentHash = reader.ReadBytes(ContentHashSize);
			return true;
		}

		public int RealVersion { get; set; }
		public int FooterSize { get; set; }
		public int Length { get; set; }
		public List<int> FilterIds { get; set; }
		public byte[] ContentHash { get; set; }
		public int TenantId { get; set; }
	}

	#endregion

	#region common utils

	public class Utils
	{
		private static SHA1 sha = SHA1.Create();

		/// <summary>
		/// Salt for every PBKDF2 derivation in this file, also used as the XOR mask for streams
		/// shorter than 16 bytes.
		/// </summary>
		internal static byte[] saltVer3 = new byte[] {
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
		};

		/// <summary>
		/// Reads the whole source from its start into one buffer, so a single Read must return all
		/// length bytes or the call throws.
		/// </summary>
		internal static void InternalEncryptStreamVer3(AFCryptoStream cryptoStream,
			Stream sourceStream, int length, Stream destinationStream)
		{
			// The destination is truncated before anything is written to it, whether directly or
			// through cryptoStream.
			destinationStream.SetLength(0);
			byte[] buffer = new byte[length];
			sourceStream.Seek(0, SeekOrigin.Begin);
			if (sourceStream.Read(buffer, 0, length) != length)
				throw new Exception("Incorrect source stream length");
			// Input shorter than one 16-byte AES block bypasses the cipher. It is XORed with the
			// salt bytes and written straight to the destination, and InternalDecryptStreamVer3
			// applies the same XOR to undo it.
			if (length < 16)
			{
				//no need to encrypt - stream too short
				//the only input allowed here is hash
				for (int i = 0; i < length; i++)
					buffer[i] = (byte)(buffer[i] ^ saltVer3[i]);
				//writing to destination
				destinationStream.Write(buffer, 0, length);
			}
			else
				cryptoStream.Write(buffer, 0, length);
		}

		/// <summary>
		/// Copies plaintext in chunks of up to 1,000,000 bytes and stops once length bytes are out.
		/// For 2,500,000 the reads ask for 1,000,000, 1,000,000, 500,000 and then 0, which ends the
		/// loop.
		/// </summary>
		internal static void InternalDecryptStreamVer3(AFCryptoStream cryptoStream,
			Stream sourceStream, int length, Stream destinationStream)
		{
			byte[] buffer = new byte[1000000];
			sourceStream.Seek(0, SeekOrigin.Begin);
			// Both streams are rewound, so output overwrites the destination from offset 0.
			destinationStream.Seek(0, SeekOrigin.Begin);
			int read, left, toRead;
			// Mirrors the short-input branch of InternalEncryptStreamVer3: the same 16-byte
			// threshold and XOR, with no cipher.
			if (length < 16)
			{
				//no need to decrypt - stream was too short
				//the only input allowed here is hash
				if (sourceStream.Read(buffer, 0, length) != length)
					throw new Exception("Incorrect source stream length");
				for (int i = 0; i < length; i++)
					buffer[i] = (byte)(buffer[i] ^ saltVer3[i]);
				//writing to destination
				destinationStream.Write(buffer, 0, length);
				return;
			}

			left = length;
			toRead = Math.Min(buffer.Length, left);
			while ((read = cryptoStream.Read(buffer, 0, toRead)) > 0)
			{
				destinationStream.Write(buffer, 0, read);
				left -= read;
				toRead = Math.Min(buffer.Length, left);
			}
		}

		/// <summary>
		/// Reads first and last bytes to stream
		/// </summary>
		private static void ReadCheckSummBytesFromFile(Stream stream, Stream resultStream, long length)
		{
			byte[] ByteArr;

			// Content of up to 2048 bytes is taken whole. Longer content contributes only its
			// first and last 1024 bytes, so length 5000 gives bytes 0–1023 and 3976–4999. The
			// first part is read from the current position, so the stream must sit at offset 0.
			if (length <= 2048)
			{
				ByteArr = new byte[length];
				stream.Read(ByteArr, 0, (int)length);
				resultStream.Write(ByteArr, 0, (int)length);
				return;
			}

			ByteArr = new byte[1024];
			stream.Read(ByteArr, 0, 1024);
			resultStream.Write(ByteArr, 0, 1024);

			stream.Seek(length - 1024, SeekOrigin.Begin);
			stream.Read(ByteArr, 0, 1024);
			resultStream.Write(ByteArr, 0, 1024);
		}

		/// <summary>
		/// Returns SHA-1 over the sampled bytes, 20 bytes that fit ContentHashSize in both footer
		/// layouts. With length 0 nothing is sampled, so the 8 bytes of uniqueEmptyId are hashed
		/// instead, letting empty files differ by id.
		/// </summary>
		public static byte[] CalculateChecksum(Stream stream, long uniqueEmptyId, long length)
		{
			using (MemoryStream MS = new MemoryStream())
			{
				ReadCheckSummBytesFromFile(stream, MS, length);
				if(MS.Length == 0)
				{
					byte[] emptyIdBytes = BitConverter.GetBytes(uniqueEmptyId);
					MS.Write(emptyIdBytes, 0, emptyIdBytes.Length);
				}
				return sha.ComputeHash(MS.ToArray());
			}
		}

		#region tools

		/// <summary>
		/// Returns null instead of a half-filled footer when the size, signature or stream-length
		/// checks fail.
		/// </summary>
		internal static IEncryptionFooter LoadVer3Footer(Stream stream)
		{
			Ver3FileFooter footer = new Ver3FileFooter();
			using (AFBinaryReader reader = new AFBinaryReader(stream, true))
				if (footer.ReadFromStream(reader))
					return footer;
			return null;
		}

		#endregion
	}

	#endregion

	#region encr. v4 footer

	/// <summary>
	/// Ver3 layout plus a four-byte password checksum after the tenant id. The tenant id is always
	/// present, and the version byte written is RealVersion, which defaults to 4.
	/// </summary>
	internal class Ver4FileFooter : IEncryptionFooter
	{
		public Ver4FileFooter()
		{
			RealVersion = 4;
			Length = 0;
			FilterIds = null;
			ContentHash = null;
			TenantId = -1;
			CheckSum = -1;
		}

		public static byte[] cryptSignature = new byte[] { 0x59, 0x30, 0xde, 0x53, 0x94, 0xa0, 0x8a, 0x6f };

		/// <summary>
		/// The 45-byte Ver3 minimum plus the checksum field.
		/// </summary>
		const int MinFooterSize = 49;
		const int ContentHashSize = 20;

		public void WriteToStream(AFBinaryWriter writer)
		{
			writer.BaseStream.Seek(0, SeekOrigin.End);
			writer.Write((byte)RealVersion);
			writer.Write(Length);
			writer.Write(cryptSignature);
			writer.Write(TenantId);
			writer.Write(CheckSum);
			if (FilterIds != null)
			{
				writer.Write(FilterIds.Count);
				foreach (int fid in FilterIds)
					writer.Write(fid);
			}
			else
				writer.Write(0);
			writer.Write(ContentHash);
			writer.Write(MinFooterSize + ((FilterIds != null) ? (FilterIds.Count * 4) : 0));
		}

		public bool ReadFromStream(AFBinaryReader reader)
		{
			if (reader.BaseStream.Length < 4)
				return false;
			reader.BaseStream.Seek(-4, SeekOrigin.End);
			FooterSize = reader.ReadInt32();
			// Accepts the shared 41-byte minimum; the signature check below is what separates this
			// layout from Ver3.
			if (FooterSize < 41) // smallest footer version
				return false;
			if (reader.BaseStream.Length < FooterSize)
				return false;
			reader.BaseStream.Seek(-FooterSize, SeekOrigin.End);
			RealVersion = reader.ReadByte();
			Length = reader.ReadInt32();
			if (!reader.ReadBytes(8).SequenceEqual(cryptSignature))
				return false;
			TenantId = reader.ReadInt32();
			CheckSum = reader.ReadInt32();
			int filtersCnt = reader.ReadInt32();
			if (filtersCnt > 0)
			{
				FilterIds = new List<int>();
				for (int i = 0; i < filtersCnt; i++)
					FilterIds.Add(reader.ReadInt32());
			}
			else
				FilterIds = null;
			ContentHash = reader.ReadBytes(ContentHashSize);
			return true;
		}

		public int RealVersion { get; set; }
		public int FooterSize { get; set; }
		public int Length { get; set; }
		public List<int> FilterIds { get; set; }
		public byte[] ContentHash { get; set; }
		public int TenantId { get; set; }
		public int CheckSum { get; set; }
	}

	#endregion

	#region encr. v4

	internal class Ver4Encryptor : IFileEncryptor
	{
		private AesCryptoServiceProvider aes;
		/// <summary>
		/// Password checksum stored in every footer this instance writes, and required to match
		/// when a footer is loaded.
		/// </summary>
		private int checkSum;

		/// <summary>
		/// Sums the bytes at even indices and keeps the low 8 bits: bytes 200, 1, 100 give 300
		/// &amp; 0xff = 44. Only 256 values exist, so different passwords can share one.
		/// </summary>
		private static int GetCheckSum(byte[] bytes)
		{
			int sum = 0;
			for (int i = 0; i < bytes.Length; i += 2)
				sum += bytes[i];
			return sum & 0xff;
		}

		public Ver4Encryptor(string password)
		{
			byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
			// Computed from the same UTF-8 bytes that feed the key derivation.
			checkSum = GetCheckSum(passwordBytes);

			//password derive bytes object
			Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(
				passwordBytes,
				Utils.saltVer3, 50000);

			//setup encryptor
			aes = new AesCryptoServiceProvider();
			aes.KeySize = 256;
			aes.BlockSize = 128;
			aes.Padding = PaddingMode.Zeros;
			aes.Key = derive.GetBytes(aes.KeySize / 8);
			aes.IV = derive.GetBytes(aes.BlockSize / 8);
			aes.Mode = CipherMode.CFB;
		}

		public void EncryptStream(Stream sourceStream, int length, Stream destinationStream,
			bool flushFinalBlock)
		{
			// The source is read whole and written through an encrypting stream over the
			// destination; input under 16 bytes skips the cipher inside InternalEncryptStreamVer3.
			using (var cryptoStream = new AFCryptoStream(
				destinationStream, aes.CreateEncryptor(), CryptoStreamMode.Write, true, flushFinalBlock))
				Utils.InternalEncryptStreamVer3(cryptoStream, sourceStream, length, destinationStream);
		}

		public bool DecryptStream(Stream sourceStream, int length, Stream destinationStream,
			IStreamInformation info = null)
		{
			using (var cryptoStream = new AFCryptoStream(
				sourceStream, aes.CreateDecryptor(), CryptoStreamMode.Read, true, true))
				Utils.InternalDecryptStreamVer3(cryptoStream, sourceStream, length, destinationStream);
			return true;
		}

		public void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			using (AFBinaryWriter writer = new AFBinaryWriter(stream, false))
			{
				var footer = new Ver4FileFooter()
				{
					Length = length,
					FilterIds = filters,
					ContentHash = contentHash,
					TenantId = currentTenantId,
					CheckSum = checkSum
				};
				footer.WriteToStream(writer);
			}
		}

		public IEncryptionFooter LoadFooter(Stream stream)
		{
			Ver4FileFooter footer = new Ver4FileFooter();
			// A footer whose checksum differs from this password's yields null, so callers cannot
			// tell it from a file with no footer.
			using (AFBinaryReader reader = new AFBinaryReader(stream, true))
				if (footer.ReadFromStream(reader) && (footer.CheckSum == checkSum))
					return footer;
			return null;
		}

		/// <summary>
		/// Holds the same field values StoreFooter would write, returned without touching a stream.
		/// </summary>
		public IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			return new Ver4FileFooter()
			{
				CheckSum = checkSum,
				ContentHash = contentHash,
				FilterIds = filters,
				TenantId = currentTenantId,
				Length = length
			};
		}
	}

	#endregion

	#region encr. v3

	/// <summary>
	/// Encrypts and decrypts with the same PBKDF2 key and IV as OldEncryptor, and writes
	/// Ver3FileFooter footers, which carry no password checksum.
	/// </summary>
	internal class Ver3Encryptor : IFileEncryptor
	{
		private AesCryptoServiceProvider aes;

		public Ver3Encryptor(string password)
		{
			//password derive bytes object
			Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(
				Encoding.UTF8.GetBytes(password),
				Utils.saltVer3, 50000);

			//setup encryptor
			aes = new AesCryptoServiceProvider();
			aes.KeySize = 256;
			aes.BlockSize = 128;
			aes.Padding = PaddingMode.Zeros;
			aes.Key = derive.GetBytes(aes.KeySize / 8);
			aes.IV = derive.GetBytes(aes.BlockSize / 8);
			aes.Mode = CipherMode.CFB;
		}

		public void EncryptStream(Stream sourceStream, int length, Stream destinationStream,
			bool flushFinalBlock)
		{
			using (var cryptoStream = new AFCryptoStream(
				destinationStream, aes.CreateEncryptor(), CryptoStreamMode.Write, true, flushFinalBlock))
				Utils.InternalEncryptStreamVer3(cryptoStream, sourceStream, length, destinationStream);
		}

		public bool DecryptStream(Stream sourceStream, int length, Stream destinationStream,
			IStreamInformation info = null)
		{
			using (var cryptoStream = new AFCryptoStream(
				sourceStream, aes.CreateDecryptor(), CryptoStreamMode.Read, true, true))
				Utils.InternalDecryptStreamVer3(cryptoStream, sourceStream, length, destinationStream);
			return true;
		}

		public void StoreFooter(Stream stream, int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			using (AFBinaryWriter writer = new AFBinaryWriter(stream, false))
			{
				var footer = new Ver3FileFooter()
				{
					Length = length,
					FilterIds = filters,
					ContentHash = contentHash,
					TenantId = currentTenantId
				};
				footer.WriteToStream(writer);
			}
		}

		public IEncryptionFooter LoadFooter(Stream stream)
		{
			return Utils.LoadVer3Footer(stream);
		}

		public IEncryptionFooter BuildFooter(int length, List<int> filters, byte[] contentHash,
			int currentTenantId)
		{
			// RealVersion stays 0 in the returned object, although WriteToStream would still store
			// 3.
			return new Ver3FileFooter()
			{
				ContentHash = contentHash,
				FilterIds = filters,
				TenantId = currentTenantId,
				Length = length
			};
		}
	}

	#endregion
}
