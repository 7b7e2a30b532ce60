/*
 * Routes stored-procedure calls to a SQL Server or an Oracle data-access object, chosen by an
 * environment string set once in the constructor. Execute creates the matching provider on first
 * use and keeps it in a field, so later Execute, Commit, Rollback and Disconnect calls on the same
 * DAL reach that one object. It also checks parameter type names against the selected database's
 * type list, which SPArg relies on while parsing parameter definitions.
 */
using System;
using System.Configuration;
using Rentania.XMLengine.Lib;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for DataAccess.
	/// </summary>
	internal class DAL
	{
		/// <summary>
		/// Both start null; Execute creates only the one that matches dbEnv, and dbEnv is set only
		/// in the constructor.
		/// </summary>
		private DALSql _dbSql = null;
		private DALOrc _dbOrc = null;
		/// <summary>
		/// Every switch below upper-cases this value, so a configured "oracle" still selects
		/// Oracle.
		/// </summary>
		private string dbEnv = cnsSQL;
		private const string cnsSQL = "SQLSERVER";
		private const string cnsORC = "ORACLE";
		private const int cnsSQLVAL = 1;
		private const int cnsORAVAL = 2;
		private const int cnsCONFIG = 3;
		/// <summary>
		/// Because this equals cnsSQLVAL, the constructor's switch takes the SQL Server branch, and
		/// the config branch runs only if this constant is set to cnsCONFIG.
		/// </summary>
		private const int cnsOPEN = cnsSQLVAL;
		private string _errMessage = string.Empty;
		public DAL()
		{
			int mode = cnsOPEN;

			switch ( mode )
			{
				case cnsSQLVAL:
					dbEnv = cnsSQL;
					break;
				case cnsORAVAL:
					dbEnv = cnsORC;
					break;
				case cnsCONFIG:
					// A missing or empty Database setting falls back to SQL Server. Any other
					// unrecognized text is kept, and Execute later throws on it.
					dbEnv = System.Configuration.ConfigurationSettings.AppSettings["Database"];
					if (dbEnv == null || dbEnv == string.Empty)
					{
						dbEnv = cnsSQL;
					}
					break;
				default:
					dbEnv = cnsSQL;
					break;
			}
		}

		/// <summary>
		/// Returns the SProc's parameter list with output values filled in. An unrecognized dbEnv
		/// throws before any provider is created.
		/// </summary>
		public SPArgs Execute(SProc config)
		{
			// execute with the same connection open for all --
			SPArgs spReturn;
			switch ( dbEnv.ToUpper() )
			{
				case  cnsSQL:
					if (_dbSql == null)
					{
						_dbSql = new DALSql();
					}
					spReturn = _dbSql.Execute(config);
					break;
				case cnsORC:
					if (_dbOrc == null)
					{
						_dbOrc = new DALOrc();
					}
					spReturn = _dbOrc.Execute(config);
					break;
				default:
					throw new Exception("Invalid database specified in config.");
			}
			return spReturn;
		}
		/// <summary>
		/// If Execute has not yet created a provider, or dbEnv is unrecognized, this returns
		/// quietly instead of throwing as Execute does.
		/// </summary>
		public void Commit()
		{
			switch ( dbEnv.ToUpper() )
			{
				case  cnsSQL:
					if (_dbSql != null)
					{
						_dbSql.Commit();
					}
					break;
				case cnsORC:
					if (_dbOrc != null)
					{
						_dbOrc.Commit();
					}
					break;
				default:
					break;
			}
		}
		/// <summary>
		/// Same guard as Commit: without an earlier Execute there is nothing to forward, so the
		/// call does nothing.
		/// </summary>
		public void Rollback()
		{
			switch ( dbEnv.ToUpper() )
			{
				case  cnsSQL:
					if (_dbSql != null)
					{
						_dbSql.Rollback();
					}
					break;
				case cnsORC:
					if (_dbOrc != null)
					{
						_dbOrc.Rollback();
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Forwards to the provider's Disconnect only if Execute created one.
		/// </summary>
		public void Disconnect()
		{
			switch ( dbEnv.ToUpper() )
			{
				case  cnsSQL:
					if (_dbSql != null)
					{
						_dbSql.Disconnect();
					}
					break;
				case cnsORC:
					if (_dbOrc != null)
					{
						_dbOrc.Disconnect();
					}
					break;
				default:
					break;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return _errMessage;
			}
			set
			{
				_errMessage = value;
			}
		}

		/// <summary>
		/// Rethrows any validation failure with the parameter name prefixed. For example, dbType
		/// "bit" for parameter Flag under SQL Server gives "Parameter Flag has error: Attribute
		/// DBType bit is invalid." An unrecognized dbEnv skips validation.
		/// </summary>
		public void ValidateDBType(string dbType, string paramName)
		{
			try
			{
				switch ( dbEnv.ToUpper() )
				{
					case  cnsSQL:
						ValidateSQLType(dbType);
						break;
					case  cnsORC:
						ValidateORAType(dbType);
						break;
					default:
						break;
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Parameter " + paramName +
					" has error: " + ex.Message);
			}
		}

		/// <summary>
		/// Accepts, ignoring case, exactly the 17 names that DALSql.GetDBType maps. Anything else,
		/// including null, throws.
		/// </summary>
		private void ValidateSQLType(string dbType)
		{
			if	(
					String.Equals(dbType, "int", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "decimal", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "bigint", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "float", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "money", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "real", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "smallint", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "smallmoney", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "tinyint", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "datetime", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "smalldatetime", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "char", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "nchar", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "ntext",StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "nvarchar", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "text", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "varchar", StringComparison.OrdinalIgnoreCase) 
				) 
				return;
				
			throw new Exception("Attribute DBType " + dbType + " is invalid.");
		}
		/// <summary>
		/// Accepts the 20 names that DALOrc.GetDBType maps, under the same rule.
		/// </summary>
		private void ValidateORAType(string dbType)
		{
			if	(
					String.Equals(dbType, "byte", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "clob", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "nclob", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "number", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "timestamp", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "uint16", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "uint32", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "timestamplocal",StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "int16", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "double", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "int32", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "float", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "sbyte", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "datetime", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "char", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "nchar", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "longvarchar",StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "nvarchar", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "longraw", StringComparison.OrdinalIgnoreCase) 
					|| String.Equals(dbType, "varchar", StringComparison.OrdinalIgnoreCase) 
				) 
				return;
				
			throw new Exception("Attribute DBType " + dbType + " is invalid.");
		}
	}
}
