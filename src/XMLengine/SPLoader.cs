using System; 
using System.Xml; 
using System.Diagnostics; 
using System.IO; 

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for SPLoader.
	/// </summary>
  internal class SPLoader
	{
    /// <summary>
    /// cnsSP_ROOT selects every child element of the SP root; each one becomes one SProc
    /// definition.
    /// </summary>
    internal struct cns
    {
      internal const string cnsSP_ROOT = "SP/*";
    }
    /// <summary>
    /// Static: the parsed definitions are shared by every SPLoader until one asks for another file
    /// path, which builds them again from that file.
    /// </summary>
    private static bool m_isBuilt = false;
    private static string m_builtPath = null;
    private static SProcs m_spConfigs = new SProcs();
    private string m_spDefPath;

    public SPLoader(string spDefPath)
    {
      m_spDefPath = spDefPath;
    }

    public SProcs SPconfigs
    {
      get
      {
        if(!m_isBuilt || m_builtPath != m_spDefPath){
          Build();
        }
        return m_spConfigs;
      }
    }

    /// <summary>
    /// Returns a clone so callers can set argument values without altering the shared cached
    /// definition.
    /// </summary>
    public SProc GetSProc(string spName){
      if(!m_isBuilt || m_builtPath != m_spDefPath){
        Build();
      }
      SProc sp = m_spConfigs.Item(spName);
      if(sp == null){
        throw new Exception(spName + " not found in stored procedure collection.");
      }
      return (SProc)(sp.Clone());
    }
    
    /// <summary>
    /// Build is only guarded by m_isBuilt, which is set after the loop; two threads arriving
    /// together could both append to the shared collection.
    /// </summary>
    private SProcs Build(){
      // this step would be too slow to do each time.
      m_isBuilt = false;
      m_spConfigs = new SProcs();
      StreamReader sr = new StreamReader(m_spDefPath);
      Lib.XmlHelper xmlSP = new Lib.XmlHelper();
      try{
        xmlSP.LoadXml(sr.ReadToEnd());
      } finally {
        sr.Close();
      }
      SProc sp;
      XmlNodeList spNodes = xmlSP.GetNodes(cns.cnsSP_ROOT);
      Trace.WriteLine("Processing " + m_spDefPath);
      foreach(XmlNode spNode in spNodes){
        sp = new SProc();
        sp.Build(spNode);
        m_spConfigs.Add(sp);
        Trace.WriteLine(sp.SPName + " built.");
      }
      m_builtPath = m_spDefPath;
      m_isBuilt = true;
      return m_spConfigs;
    }
	}
}
