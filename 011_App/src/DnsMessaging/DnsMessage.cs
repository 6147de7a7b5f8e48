/*
 * Turns a DNS wire message into an object model, and hands serialization to DnsWireWriter. Parse
 * reads the 12-byte header and the questions itself, in big-endian order. For a response that
 * carries records, it copies the buffer, byte-swaps the header's id and count fields and passes
 * the copy to the native DnsExtractRecordsFromMessage_W wrapper. The returned linked list is
 * converted to typed records, sorted into the answer, authority and additional lists by section
 * bits, and freed in a finally block. DnsQuestion, also defined here, holds one question's name,
 * type and class.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using ARecordTypes;
using CNameRecords;
using DnsNames;
using DnsQuestions;
using DnsRecordModel;
using DnsRecordTypes;
using DnsStatusCodes;
using DnsWire;
using NativeDns;
using Zenrora.CrossSolution;
using PtrRecords;
using SoaRecords;
using static NativeDns.NativeDnsMethods;

namespace DnsMessaging
{
	public sealed class DnsMessage
	{
		/// <summary>
		/// Placeholder for record types that ConvertRecord has no reader for; it carries only the
		/// owner name, type and TTL.
		/// </summary>
		private sealed class UnknownRecord : DnsResourceRecord
		{
		}

		private ushort id;

		/// <summary>
		/// Copied by Parse from the low four bits of the flags word.
		/// </summary>
		private DnsExtractStatus responseCode;

		private List<DnsQuestion> questions;

		private List<DnsResourceRecord> answers;

		private List<DnsResourceRecord> authorities;

		private List<DnsResourceRecord> additionals;

		private ushort flags;

		/// <summary>
		/// Holds a nonzero native extraction status that the rcode consistency check accepted; it
		/// stays zero otherwise.
		/// </summary>
		private int nativeStatus;

		public ushort Id
		{
			get
			{
				return id;
			}
		}

		public void SetId(ushort value)
		{
			id = value;
		}

		public bool IsQuery
		{
			get
			{
				// Tests the top flag bit: 0x0100 gives a query and 0x8180 a response.
				return (Flags & 0x8000) == 0;
			}
		}

		public DnsExtractStatus ResponseCode
		{
			get
			{
				return responseCode;
			}
		}

		public void SetResponseCode(DnsExtractStatus value)
		{
			responseCode = value;
		}

		public List<DnsQuestion> Questions
		{
			get
			{
				return questions;
			}
		}

		public void SetQuestions(List<DnsQuestion> value)
		{
			questions = value;
		}

		public List<DnsResourceRecord> Answers
		{
			get
			{
				return answers;
			}
		}

		public void SetAnswers(List<DnsResourceRecord> value)
		{
			answers = value;
		}

		public List<DnsResourceRecord> Authorities
		{
			get
			{
				return authorities;
			}
		}

		public void SetAuthorities(List<DnsResourceRecord> value)
		{
			authorities = value;
		}

		public List<DnsResourceRecord> Additionals
		{
			get
			{
				return additionals;
			}
		}

		public void SetAdditionals(List<DnsResourceRecord> value)
		{
			additionals = value;
		}

		internal ushort Flags
		{
			get
			{
				return flags;
			}
		}

		internal void SetFlags(ushort value)
		{
			flags = value;
		}

		internal int NativeStatus
		{
			get
			{
				return nativeStatus;
			}
		}

		private void SetNativeStatus(int value)
		{
			nativeStatus = value;
		}

		/// <summary>
		/// Throws FormatException for a header shorter than 12 bytes or for a malformed question or
		/// record. Results are appended to the lists the constructor created.
		/// </summary>
		public static DnsMessage Parse(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			if (data.Length < 12)
			{
				throw new FormatException($"DNS message is shorter than the {12}-byte header ({data.Length} bytes).");
			}
			DnsMessage dnsMessage = new DnsMessage();
			dnsMessage.SetId(ReadUInt16(data, 0));
			dnsMessage.SetFlags(ReadUInt16(data, 2));
			// For example, flags 0x8183 give rcode 3, and the set top bit marks the message as a
			// response.
			dnsMessage.SetResponseCode((DnsExtractStatus)(byte)(dnsMessage.Flags & 0xF));
			ushort qdCount = ReadUInt16(data, 4);
			ushort anCount = ReadUInt16(data, 6);
			ushort nsCount = ReadUInt16(data, 8);
			ushort arCount = ReadUInt16(data, 10);
			int offset = 12;
			// Questions are parsed in managed code, and each read moves offset past the question
			// it consumed.
			for (int i = 0; i < qdCount; i++)
			{
				dnsMessage.Questions.Add(ReadQuestion(data, ref offset));
			}
			// Record sections are never parsed for messages marked as queries. The native
			// extractor re-reads the whole buffer rather than continuing from offset.
			if (!dnsMessage.IsQuery && (anCount | nsCount | arCount) != 0)
			{
				ExtractRecords(data, dnsMessage);
			}
			return dnsMessage;
		}

		/// <summary>
		/// The isQuery argument is passed straight to the writer and is not derived from Flags
		/// here.
		/// </summary>
		public void ToBytes(bool isQuery, out byte[] data)
		{
			DnsWireWriter.SerializeMessage(this, isQuery, out data);
		}

		private static DnsQuestion ReadQuestion(byte[] data, ref int offset)
		{
			DnsName name = ReadName(data, ref offset);
			// Type and class need four bytes after the name, and this check keeps ReadUInt16
			// inside the buffer.
			if (offset + 4 > data.Length)
			{
				throw new FormatException("DNS question is truncated.");
			}
			RecordType questionType = (RecordType)ReadUInt16(data, offset);
			// The class word is stored as a RecordType value, the type that DnsQuestion's Class
			// uses.
			RecordType questionClass = (RecordType)ReadUInt16(data, offset + 2);
			offset += 4;
			return new DnsQuestion(name, questionType, questionClass);
		}

		/// <summary>
		/// Reads uncompressed labels starting at offset and moves offset past the zero terminator.
		/// For example, bytes 03 61 62 63 00 give "abc" and advance offset by 5.
		/// </summary>
		private static DnsName ReadName(byte[] data, ref int offset)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int i = offset;
			int nameLength = 0;
			while (true)
			{
				if (i >= data.Length)
				{
					throw new FormatException("DNS name extends past the end of the buffer.");
				}
				byte labelLength = data[i];
				if (labelLength == 0)
				{
					i++;
					break;
				}
				// Top bits 11 mark a compression pointer, which this reader rejects. Top bits 01
				// and 10 are rejected next.
				if ((labelLength & 0xC0) == 192)
				{
					throw new FormatException("DNS question contains a compression pointer; not supported in QNAME.");
				}
				if ((labelLength & 0xC0) != 0)
				{
					throw new FormatException($"Reserved DNS label length bits set: 0x{labelLength:X2}.");
				}
				if (labelLength > 63)
				{
					throw new FormatException($"DNS label exceeds {63} bytes ({labelLength}).");
				}
				i++;
				if (i + labelLength > data.Length)
				{
					throw new FormatException("DNS label extends past the end of the buffer.");
				}
				// Counts each length byte plus its label. The +1 for the terminating zero caps the
				// encoded name at 255 bytes, so labels totalling 254 bytes still pass.
				nameLength += 1 + labelLength;
				if (nameLength + 1 > 255)
				{
					throw new FormatException($"DNS name exceeds {255} bytes.");
				}
				for (int j = 0; j < labelLength; j++)
				{
					// Bytes above 127 are refused before the ASCII decode below can turn them into
					// substitute characters.
					if (data[i + j] > 127)
					{
						throw new FormatException($"DNS label contains non-ASCII byte 0x{data[i + j]:X2}.");
					}
				}
				if (stringBuilder.Length > 0)
				{
					stringBuilder.Append('.');
				}
				stringBuilder.Append(Encoding.ASCII.GetString(data, i, labelLength));
				i += labelLength;
			}
			offset = i;
			return DnsName.FromText(stringBuilder.ToString());
		}

		private static void ExtractRecords(byte[] data, DnsMessage dnsMessage)
		{
			// The length reaches native code as a ushort, so a 70000-byte buffer would wrap to
			// 4464. Larger buffers are refused instead.
			if (data.Length > 65535)
			{
				throw new FormatException($"DNS message exceeds {(ushort)65535} bytes ({data.Length}); cannot pass to Win32.");
			}
			// The swap is done on a copy so the caller's array keeps network byte order.
			byte[] messageCopy = new byte[data.Length];
			Buffer.BlockCopy(data, 0, messageCopy, 0, data.Length);
			SwapHeaderByteOrder(messageCopy);
			using UnmanagedMemory unmanagedMemory = MarshallingHelper.AllocateFromByteArray(messageCopy);
			int status = NativeDnsMethods.ExtractRecordsFromMessage(unmanagedMemory.get(), (ushort)messageCopy.Length, out var ppDnsRecords);
			try
			{
				// A nonzero status is tolerated only when it matches the header rcode. Any other
				// status aborts the parse, and the finally block still frees any list the call
				// returned.
				if (status != 0 && !IsRcodeConsistent(status, dnsMessage.ResponseCode))
				{
					string errorMessage = ((status == 9003 || status == 9501) ? $"DnsExtractRecordsFromMessage_W status 0x{status:X8} contradicts header rcode {dnsMessage.ResponseCode}; rejected by rcode consistency check." : $"DnsExtractRecordsFromMessage_W failed with status 0x{status:X8} " + $"(header rcode {dnsMessage.ResponseCode}).");
					throw new FormatException(errorMessage);
				}
				if (status != 0)
				{
					// Kept so that an accepted nonzero status stays visible while any returned
					// records are still added.
					dnsMessage.SetNativeStatus(status);
				}
				if (ppDnsRecords != IntPtr.Zero)
				{
					AddRecords(ppDnsRecords, dnsMessage);
				}
			}
			finally
			{
				if (ppDnsRecords != IntPtr.Zero)
				{
					NativeDnsMethods.FreeRecordList(ppDnsRecords, 1);
				}
			}
		}

		/// <summary>
		/// Pairs each tolerated native status with the only rcode it may accompany: 9003 with
		/// NameError and 9501 with NoError. Every other status counts as inconsistent.
		/// </summary>
		internal static bool IsRcodeConsistent(int status, DnsExtractStatus rcode)
		{
			if (status != 9003)
			{
				if (status == 9501)
				{
					return rcode == DnsExtractStatus.NoError;
				}
				return false;
			}
			return rcode == DnsExtractStatus.NameError;
		}

		private static void AddRecords(IntPtr head, DnsMessage dnsMessage)
		{
			// Follows pNext through the native list until it reaches null. Records added before a
			// throw stay in the message.
			IntPtr recordPtr = head;
			while (recordPtr != IntPtr.Zero)
			{
				DNS_RECORDW dnsRecord = Marshal.PtrToStructure<DNS_RECORDW>(recordPtr);
				DnsResourceRecord resourceRecord = ConvertRecord(recordPtr, dnsRecord);
				// The low two bits of the record flags give the section: 1 is answer, 2 authority
				// and 3 additional, and 0 throws.
				int section = (int)dnsRecord.Flags & 3;
				List<DnsResourceRecord> sectionRecords = section switch
				{
					1 => dnsMessage.Answers, 
					2 => dnsMessage.Authorities, 
					3 => dnsMessage.Additionals, 
					_ => throw new FormatException($"Unexpected DNS section value 0x{section:X}."), 
				};
				sectionRecords.Add(resourceRecord);
				recordPtr = dnsRecord.pNext;
			}
		}

		private static DnsResourceRecord ConvertRecord(IntPtr pRecord, DNS_RECORDW rec)
		{
			DnsName name = DnsName.FromText(rec.pName);
			RecordType recordType = (RecordType)rec.wType;
			// Type-specific data is read from just after the marshalled DNS_RECORDW header, the
			// position every Read helper below expects.
			IntPtr recordDataPtr = pRecord + Marshal.SizeOf<DNS_RECORDW>();
			DnsResourceRecord record = recordType switch
			{
				RecordType.A => ReadARecord(recordDataPtr), 
				RecordType.AAAA => ReadAaaaRecord(recordDataPtr), 
				RecordType.CNAME => ReadCNameRecord(recordDataPtr), 
				RecordType.PTR => ReadPtrRecord(recordDataPtr), 
				RecordType.SOA => ReadSoaRecord(recordDataPtr), 
				_ => new UnknownRecord(), 
			};
			// Owner, type and TTL are set after construction and overwrite whatever the record's
			// constructor set.
			record.OwnerName = name;
			record.RecordType = recordType;
			record.TimeToLive = rec.dwTtl;
			return record;
		}

		private static ARecord ReadARecord(IntPtr pData)
		{
			// GetBytes returns the uint's bytes in this machine's memory order, which reproduces
			// the four address bytes as they sat in the native struct.
			byte[] bytes = BitConverter.GetBytes(Marshal.PtrToStructure<DNS_A_DATA>(pData).IpAddress);
			ARecord record = new ARecord();
			record.SetAddress(new IPAddress(bytes));
			return record;
		}

		private static DnsRecords.AaaaRecord ReadAaaaRecord(IntPtr pData)
		{
			DNS_AAAA_DATA dNS_AAAA_DATA = Marshal.PtrToStructure<DNS_AAAA_DATA>(pData);
			DnsRecords.AaaaRecord record = new DnsRecords.AaaaRecord();
			record.SetAddress(new IPAddress(dNS_AAAA_DATA.Ip6Address));
			return record;
		}

		private static CNameRecord ReadCNameRecord(IntPtr pData)
		{
			CNameRecord record = new CNameRecord();
			record.SetCanonicalName(DnsName.FromText(Marshal.PtrToStructure<DNS_CNAME_DATAW>(pData).pNameHost));
			return record;
		}

		private static PtrRecord ReadPtrRecord(IntPtr pData)
		{
			return new PtrRecord
			{
				Target = DnsName.FromText(Marshal.PtrToStructure<DNS_PTR_DATAW>(pData).pNameHost)
			};
		}

		/// <summary>
		/// The SOA Minimum field is filled from the native default TTL value.
		/// </summary>
		private static SoaRecord ReadSoaRecord(IntPtr pData)
		{
			DNS_SOA_DATAW dNS_SOA_DATAW = Marshal.PtrToStructure<DNS_SOA_DATAW>(pData);
			return new SoaRecord
			{
				PrimaryNameServer = DnsName.FromText(dNS_SOA_DATAW.pNamePrimaryServer),
				ResponsibleMailbox = DnsName.FromText(dNS_SOA_DATAW.pNameAdministrator),
				Serial = dNS_SOA_DATAW.dwSerialNo,
				Refresh = dNS_SOA_DATAW.dwRefresh,
				Retry = dNS_SOA_DATAW.dwRetry,
				Expire = dNS_SOA_DATAW.dwExpire,
				Minimum = dNS_SOA_DATAW.dwDefaultTtl
			};
		}

		/// <summary>
		/// Reads big-endian, so bytes 12 34 give 0x1234. Callers must make sure two bytes remain at
		/// offset.
		/// </summary>
		private static ushort ReadUInt16(byte[] data, int offset)
		{
			return BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
		}

		/// <summary>
		/// Offsets 0, 4, 6, 8 and 10 hold the id and the four section counts. The flags word at
		/// offset 2 is not swapped.
		/// </summary>
		private static void SwapHeaderByteOrder(byte[] buf)
		{
			SwapBytes(buf, 0);
			SwapBytes(buf, 4);
			SwapBytes(buf, 6);
			SwapBytes(buf, 8);
			SwapBytes(buf, 10);
		}

		private static void SwapBytes(byte[] data, int offset)
		{
			(data[offset], data[offset + 1]) = (data[offset + 1], data[offset]);
		}

		/// <summary>
		/// The lists start empty so that Parse and AddRecords can append without null checks.
		/// </summary>
		public DnsMessage()
		{
			questions = new List<DnsQuestion>();
			answers = new List<DnsResourceRecord>();
			authorities = new List<DnsResourceRecord>();
			additionals = new List<DnsResourceRecord>();
		}
	}
}
namespace DnsQuestions
{
	/// <summary>
	/// Holds one question. Class is RecordType.A until it is set, including after the parameterless
	/// constructor.
	/// </summary>
	public sealed class DnsQuestion
	{
		private DnsName name;

		private RecordType type;

		private RecordType questionClass;

		public DnsName Name
		{
			get
			{
				return name;
			}
		}

		public void SetName(DnsName value)
		{
			name = value;
		}

		public RecordType Type
		{
			get
			{
				return type;
			}
		}

		public void SetType(RecordType value)
		{
			type = value;
		}

		public RecordType Class
		{
			get
			{
				return questionClass;
			}
		}

		public void SetClass(RecordType value)
		{
			questionClass = value;
		}

		public DnsQuestion()
		{
			questionClass = RecordType.A;
		}

		public DnsQuestion(DnsName name, RecordType qType, RecordType qClass)
		{
			questionClass = RecordType.A;
			SetName(name);
			SetType(qType);
			SetClass(qClass);
		}

		/// <summary>
		/// Formats the question as name, type and class separated by spaces.
		/// </summary>
		public override string ToString()
		{
			return $"{Name} {Type} {Class}";
		}
	}
}
