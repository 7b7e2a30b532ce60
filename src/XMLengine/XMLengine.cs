using System; 
using System.Xml; 
using System.Diagnostics; 
using Rentania.XMLengine.Lib; 

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
  /// Make sure your SProc for insert correctly returns the Output field.
	/// </summary>
	public class XMLengine
	{
    private string m_mappingPath = string.Empty;
    private string m_spdefPath = string.Empty;
    /// <summary>
    /// Save this engine's mapping at first. Then check SProc later.
    /// </summary>
    private string m_xmlMapping = string.Empty;

    /// <summary>
    /// Constructs a processing engine with its mapping file and stored procedure definition file.
    /// </summary>
    /// <param name="mappingPath">full path to mapping XML</param>
    /// <param name="spdefPath">full path to sp definition XML</param>
		public XMLengine(string mappingPath, string spdefPath)
		{
      m_mappingPath = mappingPath;
      m_spdefPath = spdefPath;
      Logger.InstallLogger(Logger.GetLogFileName());
		}

    /// <summary>
    /// Call this to get everything done. xmlSource will be saved based on m_xmlMapping.
    /// </summary>
    /// <param name="xmlSource">xml from client to be saved</param>
    public void Process(string xmlSource){
      try{
        getInputReady();
        Lib.XmlHelper xmlConfig = new Rentania.XMLengine.Lib.XmlHelper();
        xmlConfig.LoadXml(m_xmlMapping);
        XmlNodeList mNodes = xmlConfig.GetNodes("*/*");
         // Note that 'source' node itself is an XML fragment here.
        foreach(XmlNode mNode in mNodes){
          XMLNode node = new XMLNode(xmlSource, mNode.OuterXml, null, m_spdefPath);
          try{
            node.Build();
          } catch(Exception e){
            string errMsg = string.Format("XMLengine reported an error on {0} while building process. \n\nError:\n{1}", DateTime.Now.ToString("F"), e.Message);
            Trace.WriteLine(e.Message, "Error");
            Notify.SendEmail("XMLengine build error", errMsg);
            // Rethrowing the caught object resets its stack trace.
            throw(e);
          } finally {
            Trace.Flush();
          }
          DAL dal = new DAL();
          try{
            // Save records failures in dal.ErrorMessage instead of throwing at the top node, so the
            // error check below decides commit or rollback.
            node.Save(dal);
            if(dal.ErrorMessage == string.Empty){
              Trace.WriteLine("Save completed, about to commit.");
              dal.Commit();
              Trace.WriteLine("Committed.");
            }else{
              Trace.WriteLine("Rolling back transaction. Error: " + dal.ErrorMessage, "Error");
              string errMsg = string.Format("XMLengine reported an error on {0} while saving. \n\nError:\n{1}", DateTime.Now.ToString("F"), dal.ErrorMessage);
              // If rollback throws, the original save error is still raised below.
              try{
                dal.Rollback();
                Trace.WriteLine("Rolled back.");
              } catch(Exception e){
                Trace.WriteLine("Error while rolling back. " + e.Message);
                errMsg = string.Format("XMLengine reported an error on {0} while rolling back! \n\nError:\n{1}", DateTime.Now.ToString("F"), e.Message);
              }
              Notify.SendEmail("XMLengine save error", errMsg);
            // we don't want to swallow this error.
              throw new Exception(dal.ErrorMessage);
            }
          } finally {
            // Disconnecting also ends a transaction that a failed commit or rollback left open.
            dal.Disconnect();
          }
        }
        xmlConfig.Clear();
      } finally {
        Trace.Flush();
      }
    }

    protected void readMapping(){
      if(m_mappingPath == string.Empty || m_mappingPath == null){
        throw new Exception("Mapping file path not found!");
      }
      System.IO.StreamReader sr = new System.IO.StreamReader(m_mappingPath);
      m_xmlMapping = sr.ReadToEnd();
      sr.Close();
    }
    
    /// <summary>
    /// Changing mapping structure should be done with caution, because a suitable
    /// SP must be provided for that structure.
    /// Mapping information is now only built once per engine, instead of evey time it is called.
    /// </summary>
    protected void getInputReady(){
      // An empty or missing mapping file leaves m_xmlMapping empty, so it is read again on every
      // call.
      if(m_xmlMapping == string.Empty || m_xmlMapping == null){
        Trace.WriteLine("Static mapping is empty, loading from file.");
        readMapping();
      }
    }
    
	}
}
