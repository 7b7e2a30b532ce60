/*
 * Describes one stored procedure read from an XML definition. Build takes the procedure name from
 * the node's 'sp' attribute, keeps the element name for lookup, and turns each child element into
 * an SPArg in document order. Clone makes a copy with its own SPArgs list filled with clones of
 * each SPArg, so adding or removing arguments on the copy leaves the original's list unchanged.
 */
using System; 
using System.Diagnostics; 
using System.Xml; 
using Rentania.XMLengine.Lib; 

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
  /// A configuration of Oracle Stored Procedure described in a text context with XML structure.
  /// </summary>
	internal class SProc : ICloneable
	{
    private string m_spName;
    private string m_nodeName = string.Empty;
    private SPArgs m_parameters = new SPArgs();

    public SProc()
		{
		}

    public string SPName{
      get{return m_spName;}
    }

    public string NodeName{
      get{return m_nodeName;}
    }

    public SPArgs Parameters{
      get{return m_parameters;}
      set{m_parameters = value;}
    }

    public void Build(XmlNode spNode){
      XmlHelper xmlSPnodes = new XmlHelper();
      if(spNode.Attributes["sp"] != null){
        m_spName = spNode.Attributes["sp"].Value;
        // An attribute that is present but empty, sp="", is rejected just like a missing one.
        if(m_spName == string.Empty){
          throw new Exception("Attribute 'sp' has missing value for " + spNode.Name);
        }
      }else{
        throw new Exception("Attribute 'sp' is missing for " + spNode.Name);
      }
      m_spName = spNode.Attributes["sp"].Value;
      m_nodeName = spNode.Name;
      xmlSPnodes.LoadXml(spNode.OuterXml);
      SPArg param;
      XmlNodeList spArgNodes = xmlSPnodes.GetNodes(spNode.Name + "/*");
      string s;
      // add to associated spArg
      foreach(XmlNode spArgNode in spArgNodes){
        param = new SPArg();
        try{
          param.Build(spArgNode);
          Parameters.Add(param);
        } catch(Exception e){
          s = string.Format("Error while building {0}: {1}", m_spName, e.Message);
          Trace.WriteLine(s);
          throw new Exception(s);
        }
      }
    }
	
    public object Clone(){
      SProc sp = (SProc)this.MemberwiseClone();
      SPArgs nl = new SPArgs();
      foreach(SPArg arg in Parameters){
        nl.Add((SPArg)arg.Clone());
      }
      sp.Parameters = nl;
      return sp;
    }
  }
}
