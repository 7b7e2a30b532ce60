/*
 * Holds a stored procedure's SPArg entries in order and finds them by position or by name,
 * ignoring case. A name lookup that finds nothing throws, so SetParamValue also throws for an
 * unknown name.
 */
using System; 
using System.Collections;

namespace Rentania.XMLengine.XMLengine 
{
	/// <summary>
	/// Summary description for SPArgs.
	/// </summary>
  internal class SPArgs : CollectionBase
	{
    public SPArgs() {
    }

    public void Add(SPArg param){
      List.Add(param);
    }

    public void Remove(int index)
    {
      // Out-of-range indexes, negative ones included, are ignored instead of throwing.
      if((index <= (Count - 1))&&(index >= 0)){
        List.RemoveAt(index);
      }
    }

    public SPArg Item(int index){
      return (SPArg)List[index];
    }


    public SPArg Item(string paramName){
      SPArg x = null;
      // With duplicate names, e.g. 'Id' and 'ID', the first one added wins.
      foreach(SPArg c in List){
        if(c.Name.ToLower() == paramName.ToLower()){
          x = c;
          break;
        }
      }
      if(x == null){
        string s = "Parameter {0} is not found in collection!";
        s = string.Format(s, paramName);
        throw new Exception(s);
      }else{
        return x;
      }
    }

    public SPArg SetParamValue(string paramName, string prmValue){
      // this should never fail.
      SPArg prm = Item(paramName);
      if(prm != null){
        prm.Value = prmValue;
      }
      return prm;
    }
	}
}
