namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for ParamSource.
	/// </summary>
	public enum ParamSourceFrom : int
	{
    Parent = 0, 
    XML = 1, 
    StoredProcedure = 2, 
    Child = 3, 
    Config = 4
	}
}
