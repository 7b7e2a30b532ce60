using System;
using System.Diagnostics;
using System.Xml; 
using Rentania.XMLengine.Lib;
using System.Configuration;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// A Data node is a node described as a database field, a database table or a db SProcondition.
	/// </summary>
	internal class XMLNode
	{
    public XMLNode(string xmlSource, string xmlMapping, XMLNode parent, string spdefPath){
      m_parentNode = parent;
      m_xmlMapping = xmlMapping;
      m_xmlParentSource = xmlSource;
      m_spdefPath = spdefPath;
    }

    protected string m_spdefPath = string.Empty;
		// node attribute declaration
    protected const string m_attributXPath4Mapping = "xpath";
    protected const string m_attributSPName4Mapping = "spnode";
    /// <summary>
    /// Parameters are coming from mapping XML and XML source.
    /// </summary>
    protected string m_xmlMapping = string.Empty;
    protected string m_xmlParentSource = string.Empty;
    /// <summary>
    /// m_xmlWorkingSource is the source XML node of current working node.
    /// </summary>
    protected string m_xmlWorkingSource = string.Empty;

    /// <summary>
    /// Nodes structure declaration
    /// </summary>
    protected XMLNode m_parentNode = null;
    protected XMLNodes m_children = new XMLNodes();

    protected SProc m_config = null;
    protected string m_xpath4Source = string.Empty;
    protected string m_spName = string.Empty;
    protected string m_tableName = string.Empty;
    protected bool m_isRelational = false;
    /// <summary>
    /// Read once per process; only the exact value "0" suppresses saving of empty source nodes.
    /// </summary>
    static protected string s_outputEmptyNode = ConfigurationSettings.AppSettings["SaveEmptyNodes"];
    protected bool m_isSaved = false;

    public XMLNode Parent{
      get{return m_parentNode;}
    }

    public XMLNodes Children{
      get{return m_children;}
    }

    public SProc config{
      get{return m_config;}
    }

    // I want to restrict both following properties
    public string TableName{
      get{return m_tableName;}
    }

    public bool isRelational{
      get{return m_isRelational;}
    }

    /// <summary>
    /// The element name is used as the table name; no xpath attribute marks the node relational,
    /// meaning it reuses its parent's source. spnode is required.
    /// </summary>
    protected void parseMappingNode(XmlNode curConfigNode){
      m_tableName = curConfigNode.Name;
      XmlAttribute xpathAttri = curConfigNode.Attributes[m_attributXPath4Mapping];
      XmlAttribute sp = curConfigNode.Attributes[m_attributSPName4Mapping];
      
      if(xpathAttri == null){
        Trace.WriteLine(string.Format("XPath for table {0} not found, assume it is relational node!", m_tableName));
        m_isRelational = true;
      }else{
        m_xpath4Source = xpathAttri.Value;
      }
      
      if(sp == null){
        string s = "Error reading mapping XML. Stored procedure for node {0} not found!";
        s = string.Format(s, TableName);
        throw new Exception(s);
      }
      m_spName = sp.Value;
    }

    /// <summary>
    /// Overwritten XPath is allowed. This mean source node can be changed
    /// but x-axis and y-axis within mapping is still preserved.
    /// </summary>
    public void Build(){
      // parse current node to XMLNode
      XmlHelper xmlMapping = new XmlHelper();
      xmlMapping.LoadXml(m_xmlMapping);
      XmlNode xpathNode = xmlMapping.getNode("*");
      parseMappingNode(xpathNode);
      Trace.WriteLine("XPath for current node: " + m_xpath4Source);
      Trace.WriteLine("SP Name :" + m_spName);
      Trace.WriteLine("Node Name :" + m_tableName);
      Trace.WriteLine("Mapping info read.");
      // incoming SProc target
      SPLoader spl = new SPLoader(m_spdefPath);
      m_config = spl.GetSProc(m_spName);
      Trace.WriteLine("Stored Proc obtained.");
      // building parameters
      // pull parameters from source data
      XmlHelper xmlParentSource = new XmlHelper();
      // Relational nodes are passed an empty source, so nothing is loaded for them; XML-sourced
      // parameters then read from an empty helper.
      if(!isRelational){
        xmlParentSource.LoadXml(m_xmlParentSource);
      }
      // Only a top-level node narrows the source by its own xpath; children already receive their
      // matched source fragment from the parent. A missing match throws on currentNode.
      if(Parent == null && !isRelational){
        // the call will be made by client
        XmlNode currentNode = (isRelational)? null : xmlParentSource.getNode(m_xpath4Source);
        m_xmlWorkingSource = currentNode.OuterXml;
        xmlParentSource.LoadXml(m_xmlWorkingSource);
      }else{
        m_xmlWorkingSource = m_xmlParentSource;
      }
      Trace.WriteLine("Source working node positioned.");
      foreach(SPArg arg in m_config.Parameters){
        if(arg.Source == ParamSourceFrom.XML){
          arg.Value = xmlParentSource.getNodeText("*/" + arg.XPath);
          if(!arg.Nullable && arg.Value == string.Empty){
            throw new Exception("Parameter " + arg.Name + " (non-nullable) is empty.");
          }
        }
      }
      Trace.WriteLine("Xml Parameters parsed.");

      // Go deeper to get children
      XmlNodeList arrMappingNodes = xmlMapping.GetNodes("*/*");
      foreach(XmlNode mappingNode in arrMappingNodes){
        XmlAttribute xpath = mappingNode.Attributes[m_attributXPath4Mapping];
        // InfiniteLoop-Risk! : No mapping's attribute is definitly means that we got a relational node.
        if(xpath == null){
          XMLNode node = new XMLNode(string.Empty, mappingNode.OuterXml, this, m_spdefPath);
          try{
            node.Build();
          } catch(Exception e){
            string s = "Node :" + this.TableName + "(XPath = " + m_xpath4Source + ")'s child :" + node.TableName + " failed to build itself!";
            Trace.WriteLine(s);
            throw e;
          }
          m_children.Add(node);
          string s1 = "New relational node created for table {0}, type {1}";
          s1 = string.Format(s1, TableName, mappingNode.OuterXml);
          Trace.WriteLine(s1);
        }else{
          string x = xpath.Value;
          // One child node is created per matching source element, so three matches yield three
          // saves of the same mapping.
          XmlNodeList sourceNodes = xmlParentSource.GetNodes("*/" + x);
          if(sourceNodes.Count == 0){
            // There are no such Node
            string s1 = "Node not created because it is not in source data. Parent TableName :{0}, Child XPath node: {1}.";
            s1 = string.Format(s1, TableName, x);
            Trace.WriteLine(s1);
          }else{
            foreach(XmlNode sn in sourceNodes){
              if(sn != null){
                // test the source node to see if any children exist.
                XmlHelper checkChild = new XmlHelper();
                checkChild.LoadXml(sn.OuterXml);
                // Counts attributes and child elements together; text content alone does not make
                // a node non-empty.
                XmlNodeList childs = checkChild.GetNodes("*/@* | */*");
                // now that sn is the chunk to process, current Mapping Node should be updated with sn (source node) for its XPath value. 
                if(childs.Count == 0 && s_outputEmptyNode == "0"){
                  // can't use sn.Attributes.Count because it might have not any attribute, but child nodes to process.
                  // e.g.,
                  // <ProductEmailSent EmailSentFlag="1">
                  //   <Email EmailAddress="...">
                  //     <EmailSubscriptionType EmailSubscriptionTypeCode="ho_notification"/>
                  //     <EmailSubscriptionType EmailSubscriptionTypeCode="product_insurance_renewal_notification"/>
                  //     <EmailSubscriptionType EmailSubscriptionTypeCode="product_notification"/>
                  //   </Email>
                  // </ProductEmailSent>
                  // if Email node has 0 attributes and 0 child nodes for source, the node will not be saved only if the above condition
                  // fails to be true.
                  string s1 = "New node will NOT be created for table {0}, type {1} because it has no attribute or child node and SaveEmptyNodes flag is set to 0.";
                  s1 = string.Format(s1, TableName, mappingNode.OuterXml);
                  Trace.WriteLine(s1);
                }else{
                  XMLNode node = new XMLNode(sn.OuterXml, mappingNode.OuterXml, this, m_spdefPath);
                  try{
                    node.Build();
                  } catch(Exception e){
                    string s = "Node " + this.TableName + "(XPath = " + m_xpath4Source + ")'s child :" + node.TableName + " failed to build itself!";
                    Trace.WriteLine(s);
                    throw e;
                  }
                  m_children.Add(node);
                  string s1 = "New node created for table {0}, type {1}";
                  s1 = string.Format(s1, TableName, mappingNode.OuterXml);
                  Trace.WriteLine(s1);
                }
                checkChild.Clear();
              }
            }
          }
        } // end of else
      }
      Trace.WriteLine("Node built. Clean up in progress...");
      xmlParentSource.Clear();
      xmlMapping.Clear();
    }

    /// <summary>
    /// m_isSaved stops a node saved early for a Child-sourced parameter from being saved again in
    /// the child loop below.
    /// </summary>
    public void Save(DAL dal){
      string m = string.Empty;
      try{
        if(!m_isSaved){
          // parameters might be acquired from incoming param
          foreach(SPArg param in m_config.Parameters){
            // Parent values come from output parameters the ancestor already received, so
            // ancestors must be executed before this node.
            if(param.Source == Rentania.XMLengine.XMLengine.ParamSourceFrom.Parent){
              if(this.m_parentNode != null){
                param.Value = m_parentNode.GetOutParameter(param.ReferenceParam, param.ReferenceNode, param.Nullable);
              }else{
                m = "Parameter {0} of table node {1} is from parent, but this node does not have one!";
                m = string.Format(m, param.Name, this.TableName);
                Trace.WriteLine(m, "Error");
                throw new Exception(m);
              }
            }else if(param.Source == ParamSourceFrom.Child){
              // Child-sourced values require saving the child first; if the child is absent the
              // value is set empty without checking Nullable.
              XMLNode childNode = this.GetChildNode(param.ReferenceNode);
              if(childNode == null){
                m = "Child node with table name {0} is not found with this node {1}";
                m = string.Format(m, param.ReferenceNode, this.TableName);
                Trace.WriteLine(m, "Warning");
                param.Value = string.Empty;
              }else{
                try{
                  childNode.Save(dal);
                } catch(Exception e){
                  m = "XMLNode :" + this.TableName + "(XPath = " + m_xpath4Source + ")'s child :" + childNode.TableName + " failed to save itself!";
                  Trace.WriteLine(m);
                  throw e;
                }
                SPArg o = childNode.m_config.Parameters.Item(param.ReferenceParam);
                param.Value = o.Value;
              }
            }
          }
          Trace.WriteLine("Parent & Child parameter acquired.");
          // Replaces the arguments with what Execute returns so output values are visible to
          // children and to GetOutParameter.
          m_config.Parameters = dal.Execute(m_config);
          m = "Table level {0} saved, call child.Save()";
          m = string.Format(m, this.TableName);
          Trace.WriteLine(m);
          // save child node
          foreach(XMLNode childnode in this.Children){
            try{
              childnode.Save(dal);
            } catch(Exception e){
              m = "Node " + this.TableName + "(XPath = " + m_xpath4Source + ")'s child :" + childnode.TableName + " failed to save itself!";
              Trace.WriteLine(m);
              throw e;
            }
          }
          m_isSaved = true;
        }
      } catch(Exception e){
        dal.ErrorMessage = e.Message;
        // bypass the first one
        if(this.Parent != null){
          throw e;
        }
      }
    }

    /// <summary>
    /// Walks up from this node to the first ancestor whose table name matches exactly; at the root,
    /// nullable lookups return empty instead of throwing.
    /// </summary>
    public string GetOutParameter(string paramName, string nodeName, bool nullable){
      if(this.TableName == nodeName){
        return this.m_config.Parameters.Item(paramName).Value;
      }else{
        if(this.m_parentNode == null){
          if(nullable){
            return string.Empty;
          }
          string s = "Parameter search reached top node {0}, parameter {1} not found!";
          s = string.Format(s, this.TableName, paramName);
          throw new Exception(s);
        }else{
          return this.Parent.GetOutParameter(paramName, nodeName, nullable);
        }
      }
    }

    /// <summary>
    /// Determines parameters from child node.
    /// </summary>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public XMLNode GetChildNode(string tableName){
      XMLNode xdn = null;
      foreach(XMLNode directChild in m_children){
        if(directChild.TableName == tableName){
          xdn = directChild;
          break;
        }
      }
      if(xdn != null){
        Trace.WriteLine("This parameter is found within the direct children.");
        return xdn;
      }else{
        // iterate direct children's children before ubbing as null;
        foreach(XMLNode childNode in this.Children){
          XMLNode grandChildNode = childNode.GetChildNode(tableName);
          if(grandChildNode != null){
            xdn = grandChildNode;
            Trace.WriteLine("This parameter is found within the grand children.");
            break;
          }
        }
      }
      return xdn;
    }
	}
}
