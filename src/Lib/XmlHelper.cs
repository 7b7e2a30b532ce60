using System;
using System.Xml;
using System.Xml.Xsl;
using System.IO;
using System.Security.Policy;
using System.Text;
namespace Rentania.XMLengine.Lib{
	/// <summary>
	/// Summary description for XmlHelper.
	/// </summary>
	public class XmlHelper{
		/// <summary>
		/// An instance of XmlDocument.
		/// </summary>
		protected XmlDocument m_xmldoc=null; 
		/// <summary>
		/// Holds the stylesheet text read by getXmlReader, so that repeated transforms with the
		/// same path skip reading the file again.
		/// </summary>
		protected MemoryStream m_xsltStream = null;
		/// <summary>
		/// Path whose text is held in m_xsltStream; a different path causes the file to be read
		/// again.
		/// </summary>
		protected string m_xsltPath = string.Empty;
		/// <summary>
		/// Construtor
		/// </summary>
		public XmlHelper(){
			// Object Initialization.
			m_xmldoc=new XmlDocument();
			// With no resolver, external entities and DTD references in loaded documents are not
			// fetched.
			m_xmldoc.XmlResolver = null;
		}

		#region XML opertations - LoadXml(), getNodeText() and GetNodes()
		/// <summary>
		/// This function will load Xml passed as input.
		/// </summary>
		/// <param name="xmlstr">Input Xml stream which is to be loaded</param>

		public void LoadXml(string xmlstr){
			// remove the existing nodes
			m_xmldoc.RemoveAll();
			// load new xml
			m_xmldoc.LoadXml(xmlstr);
		}
		/// <summary>
		/// It will return value of the Node.
		/// </summary>
		/// <param name="xmlpath">Xpath of Node</param>
		/// <returns>Value of Node</returns>
		public string getNodeText(string xmlpath){
			// Declare local variables.
			string ret=String.Empty;

			// Select xmlnode.
			XmlNode node=m_xmldoc.SelectSingleNode(xmlpath);

			// Check whether reseult is null.
			if (node != null)
				// Assign it to return variable.
				ret=node.InnerText;

			// Return the value.
			return ret;
		}
		/// <summary>
		/// Returns null when the XPath matches nothing.
		/// </summary>
		public XmlNode getNode(string xmlpath)
		{
			// Select xmlnode.
			XmlNode node=m_xmldoc.SelectSingleNode(xmlpath);

			// Return the node.
			return node;
		}

		/// <summary>
		/// Returns all the nodes that matches criteria
		/// </summary>
		/// <param name="xmlPath"></param>
		/// <returns>XMLNodeList</returns>
		public XmlNodeList GetNodes(string xmlPath)
		{
			return m_xmldoc.SelectNodes(xmlPath);		
		}
		public void Clear()
		{
			// Leaves an empty document, so later queries match nothing until LoadXml is called
			// again.
			m_xmldoc.RemoveAll();
		}
		#endregion XML opertations - LoadXml(), getNodeText() and GetNodes()
		#region transformXml(
		/// <summary>
		/// Transforms Xml
		///</summary>
		///<param name="xslPath">XSLT file path and name</param>
		///<returns> Tranformed XMLString </returns>
		public string transformXml(string xslPath)
		{
			// The stylesheet is loaded from disk on every call; use the overload with useCache to
			// reuse it.
			XslTransform xsl = new XslTransform();
			xsl.Load(xslPath);
			
			MemoryStream memoryStream = new MemoryStream();
			// The output is written and decoded as UTF-8 without a byte order mark, so both steps
			// must use the same encoding.
			XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.Indentation = 4;
			xsl.Transform(m_xmldoc, null, xmlWriter);
			// The writer must be flushed before ToArray, or buffered output is lost from the
			// returned string.
			xmlWriter .Flush();
			memoryStream.Flush(); 
			string strReturn = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
			memoryStream.Close();
			xmlWriter.Close();
			return strReturn;
		}
		public string transformXml(string xslPath, bool useCache)
		{
			XslTransform xsl = new XslTransform();
			if( useCache)
			{
				// Loads the stylesheet from the text held in memory. The file is only read when
				// the path changes or nothing is held yet.
				xsl.Load(getXmlReader(xslPath), null, null);
			}
			else
			{
			xsl.Load(xslPath);
			}
			MemoryStream memoryStream = new MemoryStream();
			XmlTextWriter xmlWriter = new XmlTextWriter(memoryStream, new UTF8Encoding(false));
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.Indentation = 4;
			xsl.Transform(m_xmldoc, null, xmlWriter);
			xmlWriter .Flush();
			memoryStream.Flush(); 
			string strReturn = System.Text.Encoding.UTF8.GetString(memoryStream.ToArray());
			memoryStream.Close();
			xmlWriter.Close();
			return strReturn;
		}

		/// <summary>
		/// Gets the Xmlfile Content.
		///</summary>
		///<param name="xslPath">XML file path and name</param> 
		///<returns>XmlTextReader</returns>
		protected XmlTextReader getXmlReader( string xslPath )
		{
			// The text is read again when the path differs, or when nothing usable is held yet.
			if( m_xsltPath != xslPath || m_xsltStream == null || m_xsltStream.Length == 0)
			{
				m_xsltPath = xslPath;

				System.IO.StreamReader sr = new StreamReader(xslPath);
				string str = sr.ReadToEnd();
				sr.Close();

				// Closes the previous buffer before it is replaced by the new file text.
				if(m_xsltStream != null)
				{
					m_xsltStream.Close();
				}
				m_xsltStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(str));
			}
			// A reader from an earlier call may have left the stream at its end, so each new
			// reader starts from the beginning.
			m_xsltStream.Position = 0;
			return  new XmlTextReader( m_xsltStream );
		}
		#endregion transformXml(
		#region WrapXml

		/// <summary>
		/// wraps xml
		/// </summary>
		/// <param name="wrapperName"> name for wrapper</param>
		/// <param name="xml"> xml string to wrap</param>
		/// <returns>string</returns>
		public static string WrapXml(string wrapperName, string xml)
		{
			// The tag name and content are joined as they are, with no escaping, so the name must
			// be a valid element name.
			return "<" + wrapperName+  ">" + xml  + "</" + wrapperName + ">";
		}
		#endregion WrapXml
	}	
}
