/*
 * Keeps SProc definitions in load order and finds one by index or by element name, ignoring case.
 * A name lookup that finds nothing throws instead of returning null.
 */
using System; 
using System.Collections; 

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for SProcs.
	/// </summary>
	internal class SProcs : CollectionBase
	{
    public SProcs()
		{}

    public void Add(SProc config){
      List.Add(config);
    }

    public void Remove(int index)
    {
      if((index <= (Count - 1))&&(index >= 0)){
        List.RemoveAt(index);
      }
    }

    public SProc Item(int index){
      return (SProc)List[index];
    }

    public SProc Item(string nodeName){
      SProc x = null;
      foreach(SProc c in List){
        // This compares NodeName, the definition's element name, not SPName, the procedure name
        // taken from the 'sp' attribute.
        if(c.NodeName.ToLower() == nodeName.ToLower()){
          x = c;
          break;
        }
      }
      if(x == null){
        string s = "Stored procedure {0} is not found in collection!";
        s = string.Format(s, nodeName);
        throw new Exception(s);
      }else{
        return x;
      }
    }

	}
}
