/*
 * Describes one stored-procedure argument read from an XML element. Build takes the element name
 * and its attributes and fills the fields, throwing an Exception that names the parameter on the
 * first invalid value. After Build only Value is writable; the DAL classes use it to hand back
 * output values. Clone copies every field.
 */
using System;
using Rentania.XMLengine.Lib;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for SPArg.
	/// </summary>
	internal class SPArg :ICloneable
	{
		private ParamSourceFrom m_source;
		private string m_name = string.Empty;
		private string m_dbType = string.Empty;
		private string m_value = string.Empty;
		private string m_xPath = string.Empty;
		private string m_referenceNode = string.Empty;
		private string m_referenceParam = string.Empty;
		/// <summary>
		/// Stays true unless the nullable attribute is "0".
		/// </summary>
		private bool m_nullable = true;

		public SPArg()
		{}


		public ParamSourceFrom Source 
		{
			get{return m_source;}
		}		


		public string Name
		{
			get{return m_name;}
		}


		public string DBType
		{
			get{return m_dbType;}
		}


		public string Value
		{
			get{return m_value;}
			set {m_value = value;}
		}


		public string XPath
		{
			get{return m_xPath;}
		}


		public string ReferenceNode
		{
			get{return m_referenceNode;}
		}


		public string ReferenceParam
		{
			get{return m_referenceParam;}
		}


		public bool Nullable
		{
			get{return m_nullable;}
		}

		/// <summary>
		/// Names of the attributes read from the parameter element. Attribute lookup is
		/// case-sensitive, so "XPath" is not recognised.
		/// </summary>
		internal struct cns
		{
			internal const string cnsXPATH     = "xpath";
			internal const string cnsNODE      = "node";
			internal const string cnsPARAM     = "param";
			internal const string cnsSOURCE    = "source";
			internal const string cnsNULLABLE  = "nullable";
			internal const string cnsDBTYPE    = "dbtype";
			internal const string cnsVALUE     = "value";


		}
		/// <summary>
		/// Returns this, so an SPArg can be built and used in one expression. Checks run in order,
		/// so a throw can leave earlier fields already set.
		/// </summary>
		public SPArg Build(System.Xml.XmlNode node)
		{
			string strPRMSrc = string.Empty;

			m_name = node.Name;
		
			//optional
			if (node.Attributes[cns.cnsXPATH] != null)
				m_xPath = node.Attributes[cns.cnsXPATH].Value;
		
			//optional for input parameter
			if (node.Attributes[cns.cnsSOURCE] != null)
				strPRMSrc = node.Attributes[cns.cnsSOURCE].Value;

			//optional for input parameter = child
			if (node.Attributes[cns.cnsNODE] != null)
				m_referenceNode = node.Attributes[cns.cnsNODE].Value;

			if (node.Attributes[cns.cnsPARAM] != null)
				m_referenceParam = node.Attributes[cns.cnsPARAM].Value;

			// Only "1" and "0" are accepted; values such as "true" throw.
			if (node.Attributes[cns.cnsNULLABLE] != null)
			{
				string nullable = node.Attributes[cns.cnsNULLABLE].Value;
				if (nullable == "0")
					m_nullable = false;
				else if (nullable != "1")
				{
					string msg = string.Format("Parameter {0} has invalid value for attribue nullable! Only 1 or 0 is valid.", m_name);
					throw new Exception(msg);
				}
			}
	
			if (node.Attributes[cns.cnsDBTYPE] == null)
				m_dbType = "varchar";
			else
			{
				m_dbType = node.Attributes[cns.cnsDBTYPE].Value;
				// Checks the name against the type list of the database that a new DAL selects.
				ValidateDBType(m_dbType);
			}
		
			if (node.Attributes[cns.cnsVALUE] != null)
				m_value = node.Attributes[cns.cnsVALUE].Value;
			
			// A missing source attribute and "xml" both mean XML. The text is lower-cased, so "SP"
			// also works.
			switch( strPRMSrc.ToLower() )
			{
				case "parent":
					m_source = ParamSourceFrom.Parent;
					break;
				case "child":
					m_source = ParamSourceFrom.Child;
					break;
				case "sp":
					m_source = ParamSourceFrom.StoredProcedure;
					break;
				case "config":
					m_source = ParamSourceFrom.Config;
					break;
				case "xml":
				case "":
					m_source = ParamSourceFrom.XML;
					break;
				default:
					throw new Exception(string.Format("Parameter {0} has invalid '{1}' attribute.", m_name, cns.cnsSOURCE));
			}

			string error = string.Empty;
			// Uses the raw source text, so source="xml" alone passes this check. <CustId
			// source="parent" node="Order"/> passes it but fails the next check, giving "Parameter
			// CustId: If attribute source=parent then, attributes node and param must be defined."
			if	(
				m_xPath == string.Empty &&
				strPRMSrc == string.Empty &&
				m_value == string.Empty
				)
			{
				error = string.Format("Either {0} or {1} or {2} attribute should be defined.",
										cns.cnsSOURCE, cns.cnsXPATH, cns.cnsVALUE );
			}
			else if (m_source == ParamSourceFrom.Parent || m_source == ParamSourceFrom.Child)
			{
				if (m_referenceNode == string.Empty || m_referenceParam == string.Empty)
				{
					error = string.Format("If attribute {0}={1} then, attributes {2} and {3} must be defined.", 
									cns.cnsSOURCE, strPRMSrc, cns.cnsNODE, cns.cnsPARAM );
				}
			}
			if (error != string.Empty)
			{
				error = string.Format("Parameter {0}: {1}", m_name, error);
				throw new Exception(error);
			}
			return this;
		}
		private void ValidateDBType(string dbType)
		{
			DAL dal = new DAL();
			dal.ValidateDBType(dbType, m_name);
		}
		/// <summary>
		/// Every field is a string, bool or enum, so setting Value on the clone leaves the original
		/// unchanged.
		/// </summary>
		public object Clone ()
		{
			return this.MemberwiseClone();
		}
	}
}
