/*
 * Keeps child XMLNode objects in insertion order and finds them by index or by TableName.
 */
using System; 
using System.Collections; 

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for XMLNodes.
	/// </summary>
  internal class XMLNodes : CollectionBase
  {
    public XMLNodes()
    {
    }

    public void Add(XMLNode node){
      List.Add(node);
    }

    public void Remove(int index)
    {
      // Out-of-range indexes are skipped without an error.
      if((index <= (Count - 1))&&(index >= 0)){
        List.RemoveAt(index);
      }
    }

    public XMLNode Item(int index){
      return (XMLNode)List[index];
    }

    public XMLNode Item(string tableName){
      XMLNode x = null;
      foreach(XMLNode c in List){
        // Unlike the SProcs and SPArgs lookups, this comparison is case-sensitive, and the first
        // node added wins when several share a table name.
        if(c.TableName == tableName){
          x = c;
          break;
        }
      }
      if(x == null){
        string s = "Node with table name {0} is not found in collection!";
        s = string.Format(s, tableName);
        throw new Exception(s);
      }else{
        return x;
      }
    }
  }
}
