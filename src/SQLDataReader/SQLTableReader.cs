/*
 * Hands out the rows of an open data reader one at a time. Each row keeps only the columns marked
 * as checked in the table structure, and, when asked, OLE headers are cut off binary values that
 * hold bitmaps.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using VistaDBStructure;

namespace SQLDataReader
{
    public class SQLTableReader : IMigrationTableReader
    {
        #region Constructor

        public SQLTableReader(IDataReader dataReader, bool removeOLEHeaders)
        {
            this.dataReader = dataReader;
            this.removeHeaders = removeOLEHeaders;
        }

        #endregion

        #region Private members
        
        private IDataReader	dataReader;
		private bool		removeHeaders;

        #endregion

        #region IMigrationTableReader Members
		
        /// <summary>
        /// Returns null once the reader has no rows left. Reader field i is matched to
        /// tblStruct.Columns[i] by position. With columns A, B and C and only A and C checked, the
        /// result is {A, C}.
        /// </summary>
        public object[] GetRecord(TableStructure tblStruct)
		{
			if (!dataReader.Read())
				return null;
			
			object[] tempValues = new object[dataReader.FieldCount];
			object[] retValues	= new object[tblStruct.Columns.CheckedCount];
			dataReader.GetValues(tempValues);

			for(int i = 0, j = 0; i < tempValues.Length; i++)
			{	
				if (tblStruct.Columns[i].Checked)
				{
					// DBNull values pass through unchanged and are never sent to header removal.
					retValues[j++] = dataReader.GetFieldType(i) == typeof(byte[]) && removeHeaders &&
						tempValues[i] != DBNull.Value ? RemoveOleHeaderFromBitmaps((byte[])tempValues[i]) : tempValues[i];
				}
			}

			return retValues;
		}


		public void Close()
		{
			dataReader.Close();
			dataReader = null;
		}

        #endregion

        #region Private procedures

        /// <summary>
		/// This method removes the OLE object header structure from bitmap objects loaded from MS Access
		/// </summary>
		/// <param name="blob">bitmap data</param>
		/// <returns>converted bitmap data</returns>
		private byte[] RemoveOleHeaderFromBitmaps(byte[] blob)
		{
			// Short blobs, blobs without the PBrush marker, blobs where BM is not found after the
			// window's first position, and any blob that makes a copy throw are all returned
			// unchanged.
			try
			{
				if (blob.Length < 512)
				{
					return blob;
				}
				
				// check for known OLE images
				byte[] offsetBlob = new byte[4];
				System.Array.Copy(blob,4,offsetBlob,0,4);
				// The window start is the little-endian integer at offset 4, plus one; bytes 20, 0,
				// 0, 0 give 21.
				int	  offsetMain = (offsetBlob[0] | offsetBlob[1] << 8 | offsetBlob[2] << 16 | offsetBlob[3] << 24) + 1;
				
				byte[] testBlob = new byte[512];
				System.Array.Copy(blob,offsetMain,testBlob,0,512);

				// Latin1 gives one character per byte, so the character index is the byte offset:
				// everything before the BM is dropped and the rest is returned.
				string str = System.Text.Encoding.Latin1.GetString(testBlob);
				if (str.IndexOf("PBrush", StringComparison.Ordinal) <0)
					return blob;
				int index = str.IndexOf("BM", StringComparison.Ordinal);
				if (index > 0)
				{
					// we have an ole image header
					int startPos = offsetMain + index;
					byte[] normalBlob = new byte[blob.Length - startPos];
					System.Array.Copy(blob,startPos,normalBlob,0,normalBlob.Length);
					return normalBlob;
				}
				else
					return blob;
			}
			catch
			{
				return blob;
			}
		}
		#endregion 
    }
}
