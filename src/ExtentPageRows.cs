/*
 * Reads two kinds of rows from an extent page through the base row's Data and Offset. The data row
 * turns an allocation bitmap into the first page of each set extent. The header row reads
 * fixed-offset fields and up to eight single-page ids.
 */
using System;
using System.Collections.Generic;

namespace Quest.DatabaseReader.SqlServer.PL
{

	//
	// An Extent Page Data Row
	//
	public class ExtentPageDataRow : PageRow
	{
		
		// -------------------------------------------------------------------------
		//  Extent Page Data Row Members
		// -------------------------------------------------------------------------

		//
		// Creates a new Extent Page Data Row
		//
		public ExtentPageDataRow(PageRow pageRow) : base(pageRow)
		{

		}


		/// <summary>
		/// Each set bit marks an 8-page extent: bit k of byte i gives startPage.PageNo + (i*8+k)*8,
		/// so byte 1 bit 2 gives start + 80. Pages come out in ascending order, and an all-zero
		/// bitmap yields an empty list.
		/// </summary>
		public List<PAGE_ID> GetUsedExtents(PAGE_ID startPage)
		{
			List<PAGE_ID> extents = new List<PAGE_ID>();
			
			byte[] data = Data;
			int offset = Offset + 4;

			for (Int32 i = 0; i < 7988; i++)
			{
				byte b = data[offset + i];

				if (b != 0)
				{
					for (Int32 k = 0; k < 8; k++)
					{
						if ((b & (1 << k)) != 0)
						{
							extents.Add(new PAGE_ID((startPage.PageNo + ((i * 8) + k) * 8), startPage.FileID));
						}
					}
				}
			}

			return extents;
		}
	}



	//
	// An Extent Page Header Row
	//
	public class ExtentPageHeaderRow : PageRow
	{
		
		// -------------------------------------------------------------------------
		//  Extent Page Header Row Members
		// -------------------------------------------------------------------------

		//
		// Creates a new Extent Page Header Row
		//
		public ExtentPageHeaderRow(PageRow pageRow) : base(pageRow)
		{

		}
	
		public Int32 ObjectID { get { return (Int32)DataReader.ReadInt32(Data, Offset + 32); } }
		public Int16 IndexID { get { return (Int16)DataReader.ReadInt16(Data, Offset + 36); } }
		/// <summary>
		/// Only one byte is read, so the count ranges 0 to 255.
		/// </summary>
		public Int16 SinglePageCount { get { return (byte)(Data[Offset + 38] & 0xff); } }
		public PAGE_ID StartPage { get { return (PAGE_ID)DataReader.ReadStruct(Data, Offset + 40, typeof(PAGE_ID)); } }


		public PAGE_ID GetSinglePage(int index)
		{
			if (index >= 8)
				return new PAGE_ID(0, 0);
			
			// Slots are 6 bytes apart from offset 46, so index 2 reads offset 58.
			return (PAGE_ID)DataReader.ReadStruct(Data, Offset + 46 + (index * 6), typeof(PAGE_ID));
		}
	}

}
