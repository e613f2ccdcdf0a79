/*
 * Holds the metadata of one index, filled from a system table row by the Init method for that
 * version's layout. Init_2000 builds the status flags bit by bit from status and lockflags, and
 * takes the index type from the index ID. Init_2005 and Init_2008 share the same logic: they take
 * status and type as stored, force the clustered and statistics flags, and decode an XML index
 * kind. Serialize and Deserialize round-trip the fields through a binary stream.
 */
using System;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
	public class IndexInfo
	{
		protected internal IndexInfo()
		{
			
		}

		/// <summary>
		/// Example: status 0x0012 with indid 1 gives IND_INDEX, IND_CLUST and IND_UNIQUE, with type
		/// CLUSTERED. Only IDs 1 to 254 get IND_INDEX, and the XML kind is always NONE.
		/// </summary>
		protected internal void Init_2000(TableRow row)
		{
			m_objectId=Convert.ToInt32(row["id"]);
			m_indexId=Convert.ToInt32(row["indid"]);
			int st=Convert.ToInt32(row["status"]);
			int lockflags=Convert.ToInt32(row["lockflags"]);
			m_status= 0;

			if(m_indexId > 0 && m_indexId < 255)
				m_status|=IndexStatus.IND_INDEX;
			if((st&0x0010)!= 0)
				m_status|=IndexStatus.IND_CLUST;
			if((st&0x0001)!= 0)
				m_status|=IndexStatus.IND_DPKEYS;
			if((st&0x0002)!= 0)
				m_status|=IndexStatus.IND_UNIQUE;
			if((st&0x0100)!= 0)
				m_status|=IndexStatus.IND_PADINDEX;
			if((st&0x0800)!= 0)
				m_status|=IndexStatus.IND_PRIMARY;
			if((st&0x1000)!= 0)
				m_status|=IndexStatus.IND_UNIQUE_CO;
			if((st&0x0020)!= 0)
				m_status|=IndexStatus.IND_HYPOTHETICAL;
			if((st&0x0040)!= 0)
				m_status|=IndexStatus.IND_CREATE_STATS;
			if((st&0x00800000)!= 0)
				m_status|=IndexStatus.IND_STAT_AUTO_CRT;
			if((st&0x01000000)!= 0)
				m_status|=IndexStatus.IND_STAT_NORECOMP;

			if((lockflags&0x0001)!= 0)
				m_status|=IndexStatus.IND_ROWLOCK;
			if((lockflags&0x0002)!= 0)
				m_status|=IndexStatus.IND_PAGELOCK;

			if(m_indexId == 0)
				m_type = IndexType.HEAP;
			else if(m_indexId == 1)
				m_type = IndexType.CLUSTERED;
			else
				m_type = IndexType.NONCLUSTERED;

			m_xmlType = XmlIndexType.NONE;

			m_name=row["name"].ToString();
			m_fillFactor = Convert.ToInt32(row["OrigFillFactor"]);
		}

		protected internal void Init_2005(TableRow row)
		{
			m_objectId=Convert.ToInt32(row["id"]);
			m_indexId=Convert.ToInt32(row["indid"]);
			m_status=(IndexStatus)Convert.ToInt32(row["status"]);
			// IDs 0 and 1 always get IND_CLUST, and every other ID has it cleared, whatever the
			// stored status says.
			if(( m_indexId == 0 )||( m_indexId == 1 ))
				m_status|=IndexStatus.IND_CLUST;
			else
				m_status&= ~IndexStatus.IND_CLUST;

			// A row without IND_INDEX is marked as statistics, and any row with it has that mark
			// cleared.
			if((m_status&IndexStatus.IND_INDEX)==0)
				m_status|=IndexStatus.IND_CREATE_STATS;
			else
				m_status&= ~IndexStatus.IND_CREATE_STATS;

			m_type=(IndexType)Convert.ToInt32(row["type"]);
			// The XML kind is decoded only for IDs of 32000 and above. A null tinyprop or a zero
			// character means PRIMARY, and unknown letters mean NONE.
			if(m_indexId < 32000)
			{
				m_xmlType = XmlIndexType.NONE;
			}
			else
			{
				if(row["tinyprop"]==DBNull.Value)
				{
					m_xmlType = XmlIndexType.PRIMARY;
				}
				else
				{
					char c=(char)Convert.ToInt32(row["tinyprop"]);
					switch(c)
					{
						case 'P':m_xmlType = XmlIndexType.PATH;break;
						case 'V':m_xmlType = XmlIndexType.VALUE;break;
						case 'R':m_xmlType = XmlIndexType.PROPERTY;break;
						case 'Q':m_xmlType = XmlIndexType.NONE;break;
						case (char)0:m_xmlType = XmlIndexType.PRIMARY;break;
						default:m_xmlType = XmlIndexType.NONE;break;
					}
				}
			}

			m_name=row["name"].ToString();
			m_fillFactor=Convert.ToInt32(row["fillfact"]);
		}

		/// <summary>
		/// Uses the same rules as Init_2005, including the XML decoding for IDs of 32000 and above.
		/// </summary>
		protected internal void Init_2008(TableRow row)
		{
			m_objectId=Convert.ToInt32(row["id"]);
			m_indexId=Convert.ToInt32(row["indid"]);
			m_status=(IndexStatus)Convert.ToInt32(row["status"]);
			if(( m_indexId == 0 )||( m_indexId == 1 ))
				m_status|=IndexStatus.IND_CLUST;
			else
				m_status&= ~IndexStatus.IND_CLUST;

			if((m_status&IndexStatus.IND_INDEX)==0)
				m_status|=IndexStatus.IND_CREATE_STATS;
			else
				m_status&= ~IndexStatus.IND_CREATE_STATS;

			m_type=(IndexType)Convert.ToInt32(row["type"]);
			if(m_indexId < 32000)
			{
                m_xmlType = XmlIndexType.NONE;
			}
			else
			{
			    if(row["tinyprop"]==DBNull.Value)
			    {
			        m_xmlType = XmlIndexType.PRIMARY;
			    }
			    else
			    {
			        char c=(char)Convert.ToInt32(row["tinyprop"]);
			        switch(c)
			        {
			            case 'P':m_xmlType = XmlIndexType.PATH;break;
			            case 'V':m_xmlType = XmlIndexType.VALUE;break;
			            case 'R':m_xmlType = XmlIndexType.PROPERTY;break;
			            case 'Q':m_xmlType = XmlIndexType.NONE;break;
			            case (char)0:m_xmlType = XmlIndexType.PRIMARY;break;
			            default:m_xmlType = XmlIndexType.NONE;break;
			        }
			    }
			}

			m_name=row["name"].ToString();
			m_fillFactor=Convert.ToInt32(row["fillfact"]);
		}

		public string Name
		{
			get { return m_name; }
		}
		public int IndexID
		{
			get { return m_indexId; }
		}
		public int ParentID
		{
			get { return m_objectId; }
		}
		public IndexStatus Status
		{
			get { return m_status; }
		}
		public IndexType Type
		{
			get { return m_type; }
		}
		public XmlIndexType XmlType
		{
			get { return m_xmlType; }
		}
		public int FillFactor
		{
			get { return m_fillFactor; }
		}

		/// <summary>
		/// Writes the fields in the same order Deserialize reads them, with the enums stored as
		/// int; both methods must change together.
		/// </summary>
		public virtual void Serialize(BinaryWriter writer)
		{
			writer.Write(m_name);
			writer.Write(m_objectId);
			writer.Write(m_indexId);
			writer.Write((int)m_status);
			writer.Write((int)m_type);
			writer.Write((int)m_xmlType);
			writer.Write(m_fillFactor);
		}

		public virtual void Deserialize(BinaryReader reader)
		{
			m_name=reader.ReadString();
			m_objectId=reader.ReadInt32();
			m_indexId=reader.ReadInt32();
			m_status=(IndexStatus)reader.ReadInt32();
			m_type=(IndexType)reader.ReadInt32();
			m_xmlType=(XmlIndexType)reader.ReadInt32();
			m_fillFactor=reader.ReadInt32();
		}

		private string m_name = string.Empty;
		private int m_objectId;
		private int m_indexId;

		private IndexStatus m_status;
		private IndexType m_type;
		private XmlIndexType m_xmlType;
		private int m_fillFactor;
	}
}
