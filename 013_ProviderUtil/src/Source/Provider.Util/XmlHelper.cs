/*
 * Writes gathered data to a UTF-8 XML file through one shared writer. CreateXml must come first;
 * it opens the file and a GATHERED_DATA root. Sections, tables and rows are then opened and closed
 * in nested order, each Close call ending the element its Create call started. CloseTable writes a
 * ROWS count that CreateTable resets and CloseRow increments.
 */
using System.Xml;
using System.Text;

namespace Provider.Util
{
	public class XmlHelper
	{
		public XmlHelper(){}
		
		private void WriteNewLine()
		{
			// Written raw after each tag so every element sits on its own line.
			writer.WriteRaw("\r\n");
		}
		public void CreateXml(string path)
		{
			writer = new XmlTextWriter(path,Encoding.UTF8);
			writer.WriteStartDocument(true);
			WriteNewLine();WriteNewLine();
			writer.WriteStartElement("GATHERED_DATA");
			WriteNewLine();
		}

		public void CreateSection(string name)
		{
			writer.WriteStartElement("SECTION");
			writer.WriteAttributeString("ID",name);
			WriteNewLine();
		}

		public void CreateTable(string name)
		{
			writer.WriteStartElement("TABLE");
			writer.WriteAttributeString("ID",name);
			WriteNewLine();
			// Each table counts only its own closed rows.
			row_count = 0;
		}

		public void InsertCols(int value)
		{
			writer.WriteElementString("COLS",value.ToString());
			WriteNewLine();
		}

		public void CreateRow()
		{
			// The row still gets an ID attribute, with an empty value.
			CreateRow("");
		}

		public void CreateRow(string id)
		{
			writer.WriteStartElement("ROW");
			writer.WriteAttributeString("ID",id);
			WriteNewLine();
		}

		public void InsertSTR(string name,string value)
		{
			writer.WriteStartElement("STR");
			writer.WriteAttributeString("ID",name);
			// Null values are written as empty text.
			writer.WriteString(FilterBadChars(value));
			writer.WriteEndElement();
			WriteNewLine();
		}
		public void InsertASC(string name, string value)
		{
			writer.WriteStartElement("ASC");
			writer.WriteAttributeString("ID", name);
			writer.WriteString(FilterBadChars(value));
			writer.WriteEndElement();
			WriteNewLine();
		}
		public void CloseRow()
		{
			writer.WriteEndElement();
			WriteNewLine();
			row_count++;
		}

		public void CloseTable()
		{
			// The count comes after the rows, so three closed rows give ROWS 3 as the table's last
			// child.
			writer.WriteElementString("ROWS",row_count.ToString());
			WriteNewLine();
			writer.WriteEndElement();
			WriteNewLine();
		}

		public void CloseSection()
		{
			writer.WriteEndElement();
			WriteNewLine();
		}
		public void CloseXml()
		{
			// Does nothing if CreateXml was never called; WriteEndDocument also ends any elements
			// still open.
			if (writer != null)
			{
				writer.WriteEndDocument();
				writer.Close();
			}
		}
		static byte[] GetBytes(string input)
		{
			int i,y;
			byte[] output = new byte[input.Length*2];
			y = 0;
			for (i=0;i<input.Length;i++)
			{
				output[y++]=(byte)((int)input[i]&255);
				output[y++]=(byte)((int)input[i]&255);
			}
			return output; 
		}

		/// <summary>
		/// Drops every character below 0x20 except CR and LF, tab included; "a\tb\r\n" becomes
		/// "ab\r\n".
		/// </summary>
		static string FilterBadChars(string value)
		{
			if ( value == null )
				return "";
		
			if ( value.Length == 0 )
				return value;

			StringBuilder output = new StringBuilder(value.Length);
		
			for(int i=0; i<value.Length ;i++)
			{
				char c = value[i];
				if (c < 0x20 )
					if ( c != '\r' && c != '\n' )
						continue;
				
				output.Append(c);
			}
		
			return output.ToString();
		}

		private XmlWriter writer;
		private uint row_count;
	}
}
