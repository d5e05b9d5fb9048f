using System;
using System.Collections;
using System.Globalization;

using Tvsu.Egather;
using Tvsu.Environment;

namespace Tvsu.GenericPackageInstaller
{
	/// <summary>
	/// OS section modeling.
	/// </summary>
	public class SectionModel
	{
		private const string X86 = "x86";
		private const string IA64 = "ia64";
		private const string AMD64 = "amd64";
		private const string NT = "NT";
		private const string X64 = "x64";

		/// <summary>
		/// -1 marks a field that the model string did not give.
		/// </summary>
		private int majorVersion = -1;
		private int minorVersion = -1;
		private int productType = -1;
		private int suiteMask = -1;
		private string model = "";
		private string architecture = "";

		/// <summary>
		/// Initializes instance using section line in Updates.xml file.            
		/// </summary>        
		/// <param name="model"> OS description string e.g.: NTx86.3.5.768.0 </param>
		public SectionModel( string model )
		{
			// A null model throws before parsing starts.
			this.model = model.Trim();
			splitDecoration();
		}

		/// <summary>
		/// Initializes instance of operating system section model.
		/// </summary>		
		public SectionModel()
		{
			minorVersion = OperatingSystemInfo.OSMinorVersion();
			majorVersion = OperatingSystemInfo.OSMajorVersion();
			suiteMask = OperatingSystemInfo.OSSuiteMask();
			productType = OperatingSystemInfo.OSProductType();			

			EgatherParser fp = EgatherManager.Egather;
			if( fp != null)
			{
				string arch = fp.CPUArchitecture;
				string addr = fp.CPUAddressWidth;

				if ( (arch == null) || (arch == "") )
				{
					throw new Exception("Unknown architecture");
				}

				if ( (addr == null) || (addr == "") )
				{
					throw new Exception("Unknown cpu address width");
				}
				

				string ar = arch.ToLower();
				string ad = addr.ToLower();

				if (ad.Equals("32"))  //32 bits processor
				{
					this.architecture = X86;                    
					return;
				} 
				if (ad.Equals("64"))  //64 bits processor
				{
					if (ar.Equals("ipf"))
					{
						this.architecture = IA64;                        
						return;
					}
					else
					{
						this.architecture = AMD64;                        
						return;
					}
				}
                throw new Exception("Unknown CPU Address Width");
			}			   

			throw new Exception( "SectionModel: Tvsu.Egather.EgatherParser parser==null " );			         
	
		}
		
		/// <summary>
		/// Gets the value of the model architecture property.
		/// </summary>
		public string Architecture
		{
			get{ return architecture;}
		}

		/// <summary>
		/// Gets the value of the model major version property.
		/// </summary>
		public int MajorVersion
		{
			get{ return majorVersion;}
		}

		/// <summary>
		/// Gets the value of the model minor version property.
		/// </summary>
		public int MinorVersion
		{
			get{ return minorVersion;}
		}

		/// <summary>
		/// Gets the value of the model product type property.
		/// </summary>
		public int ProductType
		{
			get{ return productType; }
		}

		/// <summary>
		/// Gets the value of the model suite mask property.
		/// </summary>
		public int SuiteMask
		{
			get{ return suiteMask; }
		}
        
		/// <summary>
		/// Converts the model object to its string representation.
		/// </summary>
		/// <returns></returns>
		public string toString()
		{            
			// Product type and suite mask are printed in hex. For example, 768 prints as 300 and
			// an unset -1 as ffffffff.
			return "Architecture: "+architecture
				   +", Major version: "+majorVersion.ToString()
				   +", Minor version: "+minorVersion.ToString()
				   +", Product type: "+productType.ToString("x")
				   +", Suite mask: "+suiteMask.ToString("x");			
		}

		/// <summary>
		/// Given one string and a char token, split the string in the char passed,
		/// but the char also is including in the return array.
		/// </summary>
		/// <param name="line">String to split.</param>
		/// <param name="c">Char token to split.</param>
		/// <returns>String array with the pieces</returns>
		public string[] StringTokenizer( string line, char c)
		{
			// Adds the separator after every piece, including the last. Empty pieces are dropped,
			// and unused slots stay null. For example, "x86.3.5" gives x86 . 3 . 5 . and ".143.0"
			// gives . 143 . 0 . null null.
			char[] token = {c};
			string[] result = (line.Split(token));
			string[] nr = new string[2*result.Length];
			int j=0;

			foreach ( string s in result)
			{
				if( s!="" )
				{
					nr[j++]=s;
				}
				nr[j++]=c.ToString();
			}

			return nr;
		}

		/// <summary>
		/// Decodes a section line in the Updates.xml file        
		/// </summary>		
		private void splitDecoration( )
		{
			try
			{
				// Case-insensitive, so "nt" is also accepted.
				if (string.Compare(model.Substring(0, 2), NT, true) != 0)
				{
					// The string does not starts with NT
					throw new Exception("The string does not starts with NT: " + model);
				}

				// Remove NT string
				string redux = model.Substring(2);

				// A bare "NT" leaves every field at its default.
				if (redux.Equals(""))
				{
					return;
				}
				
				string strElem = "";

				// We start with an arquitecture field
				IEnumerator itr = new ArrayList(StringTokenizer(redux, '.')).GetEnumerator();
		
				if (itr.MoveNext())// if the arquitecture field .143.768.0 
				{
					strElem = (string)itr.Current;

					// .143.768.0 case
					if (strElem.Equals("."))
					{
						architecture = "";
					}
					else
                    {
                        // set the architecture                        
                        architecture = strElem;

                        // Checked without regard to case, but stored as written, so "X86" stays
                        // upper case.
                        if ( ( string.Compare( architecture, X86, true ) != 0 ) &&
                            ( string.Compare( architecture, IA64, true ) != 0 ) &&
                            ( string.Compare( architecture, AMD64, true ) != 0 ) )
                        {
							throw new Exception("Invalid architecture value: " + architecture+", in :"+model);
						}                        
	
						if (itr.MoveNext())  //skip '.'
						{
							strElem = (string)itr.Current;
						}
						else
						{
							// Only has architecture                            
							return;
						}

					}//eslse strElem.Equals(".")
				} // the arquitecture field


				// 2nd element *******************
				// next element
				if( itr.MoveNext())
				{
					strElem = (string)itr.Current;

				} else {
						// we have return.
						return;
				}

				// A dot in place of a value skips that field and leaves it at -1. For example,
				// "NTx86..5" gives major -1 and minor 5.
				if( !strElem.Equals(".") )
				{
					// the major version					
					try
					{
						majorVersion = int.Parse(strElem);
						
						
						// next element
						if( itr.MoveNext())
						{
							strElem = (string)itr.Current;

						} else {
							// Only has architecture and major version 
							// we have return.
							return;
						}
					}
					catch ( FormatException )
					{
						throw new Exception("The major version is not a valid number in: "+model);
					}
				}// if( !strElem.Equals(".") )


				// 3rd element *******************
				// next element
				if( itr.MoveNext())
				{
					strElem = (string)itr.Current;

				} else {
						// we have return.
						return;
				}


				if( !strElem.Equals(".") )
				{
					// the minor version					
					try
					{
						minorVersion = int.Parse(strElem);
						
						// next element
						if( itr.MoveNext())
						{
							strElem = (string)itr.Current;

						} else {
							// we have return.
							return;
						}
					}
					catch ( FormatException )
					{
						throw new Exception("The minor version is not a valid number in: "+model);
					}
				}// if( !strElem.Equals(".") )				
				
				// 4th element *******************
				// next element
			    if( itr.MoveNext())
				{
					strElem = (string)itr.Current;

				} else {
						// we have return.
						return;
				}
				if( !strElem.Equals(".") )
				{
					// the product type
					// this elemnt is in hexadecimal format so we need 
					// to convert it to a decimal format....					
						
					try
					{						
						// Product type and suite mask may be decimal or hex with a 0x prefix in
						// any case. For example, "0x10" gives 16 and "10" gives 10.
						if( strElem.ToLower().StartsWith("0x")) // have 0x as a prefix, convert from hex to decimal						
						{							
							productType = int.Parse( strElem.Substring(2), NumberStyles.AllowHexSpecifier );
						}else								
							productType = int.Parse(strElem);

						
						// next element
						if( itr.MoveNext())
						{
							strElem = (string)itr.Current;

						} else {
							// we have return.
							return;
						}
					}
					catch ( FormatException )
					{
						throw new Exception("The product type is not a valid number in: "+model);
					}
				}// if( !strElem.Equals(".") )

				// 5th element *******************
				if( strElem.Equals(".") )
				{					
					// next element
					if( itr.MoveNext())
					{
						strElem = (string)itr.Current;						

						try
						{
							if( strElem.ToLower().StartsWith("0x")) // have 0x as a prefix, convert from hex to decimal						
							{								
								suiteMask = int.Parse( strElem.Substring(2), NumberStyles.AllowHexSpecifier);
							}else								
								suiteMask = int.Parse(strElem);

							
						}
						catch ( FormatException )
						{
							throw new Exception("The suite mask is not a valid number in: "+model);
						}

						// next element
						if( itr.MoveNext())
						{
							throw new Exception("Unknown elements in: " + model);
						}
					}
					else
					{
						throw new Exception("Exception, missing suite mask in: "+model);
					}
				} // if( strElem.Equals(".") )
			}
			catch ( Exception )
			{				
			}
		}// splitDecoration()	

	}//class SectionModel     

}
