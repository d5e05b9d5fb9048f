using System;
using System.IO;
using System.Xml.XPath;

using Tvsu.Util.Log;

namespace Tvsu.Gur
{
	/// <summary>
	/// Loads the coreq names from a package descriptor.
	/// </summary>
	public class CoreqLoader
	{
		private static TvsuLogger logger = TvsuLogger.Instance;

		/// <summary>
		/// Creates a loader and reads the coreqs of the given descriptor.
		/// </summary>
		/// <param name="decriptorPath">File name and path to an XML descriptor used by the loader.</param>
		public CoreqLoader(string decriptorPath)
		{
			file=decriptorPath;
			// The descriptor is read here, so a missing file is only logged and CoreqNames stays
			// null rather than the constructor throwing.
			LoadDescriptorCoreqs();
		}
		
		/// <summary>
		/// Gets all the coreq names
		/// </summary>
		public string[] CoreqNames
		{
			get
			{
				// Null when the descriptor file was not found, and an empty array when it has no
				// _Coreq elements.
				return this.coreqNames;
			}
		}
		
		/// <summary>
		/// Specifies the file name for descriptor used by the loader.
		/// </summary>
		private string file;
		private XPathDocument doc;
		private string[] coreqNames;
		
		/// <summary>
		/// Reads the passed XML descriptor and loads the coreq names.
		/// </summary>
		private void LoadDescriptorCoreqs()
		{
			FileInfo info=new FileInfo(file);
			
			if(info.Exists)
			{
				doc=new XPathDocument(this.file);

				XPathNavigator[] pks=GetMultipleValues("//_Coreq");
				coreqNames = new string[pks.Length];

				// Get each package names
                for(int i=0; i<pks.Length; ++i)
                {
                    this.coreqNames[i] = pks[i].GetAttribute("name", pks[i].NamespaceURI);
                }
			}
			else
			{
				logger.Severe("can not find descriptor!");
			}
		}

		/// <summary>
		/// Queries the document for multiple XPath values.
		/// </summary>
		/// <param name="xPath">XPath address of the values.</param>
		/// <returns>An array of XPath navigators.</returns>
		private XPathNavigator[] GetMultipleValues(string xPath)
		{
			XPathNavigator nav=doc.CreateNavigator();

			XPathExpression expr;
			expr=nav.Compile(xPath);
 
			XPathNodeIterator iter=nav.Select(expr);
			XPathNavigator[] nodes=new XPathNavigator[iter.Count];
			// CurrentPosition is 0 before the first MoveNext and 1-based after it, so node N goes
			// into slot N-1.
			while (iter.CurrentPosition < iter.Count)
			{
				iter.MoveNext();
				int i=iter.CurrentPosition;

    			// Clone is needed because the iterator's Current navigator moves on with the next
    			// MoveNext.
    			XPathNavigator node = iter.Current.Clone();    			
				nodes[i-1]=node;
			}
			return nodes;
		}

		public static void Main(string[] args)
		{
			CoreqLoader qcl = new CoreqLoader(@"D:\coreq\pBE4B_Package A\pBE4B_Package A.xml");
			string[] coreqArray = qcl.CoreqNames;
		}
	}
}
