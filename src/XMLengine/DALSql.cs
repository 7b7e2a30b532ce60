/*
 * Runs a SQL Server stored procedure described by an SProc in three steps: build SqlParameters
 * from the SPArg list, execute through the inherited ExecuteNonQuery, and copy output values back
 * into the same SPArg objects. The rules match the Oracle counterpart, plus an "@" prefix on
 * parameter names and a fixed size for output parameters.
 */
using System;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using Rentania.XMLengine.Lib;
using System.Data.SqlClient;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for DALSql.
	/// </summary>
	internal class DALSql : DABaseSql 
	{
		public DALSql() : base(System.Configuration.ConfigurationSettings.AppSettings["ConnectString"], System.Configuration.ConfigurationSettings.AppSettings["SupportTransactions"])
		{
		}

		/// <summary>
		/// Failures are rethrown with the SProc's NodeName, not its procedure name, as the message
		/// prefix.
		/// </summary>
		public SPArgs Execute(SProc config)
		{
			try
			{
				SqlParameter[] prms = BuildParams(config.Parameters);
				ExecuteNonQuery(config.SPName, prms);
				Trace.WriteLine(config.SPName + " executed successfully.");

				return FillOutputParams(config.Parameters, prms);
			}
			catch (Exception ex) 
			{
				string message = config.NodeName + " has error: " + ex.Message;
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Relies on BuildParams placing one parameter per SPArg in the same order. An output left
		/// as DBNull throws; any other value is stored as its string form.
		/// </summary>
		private SPArgs FillOutputParams(SPArgs oldPrms, SqlParameter[] prms)
		{
			int j = 0;
			foreach (SPArg spParam in oldPrms)
			{
	
				if (spParam.Source == ParamSourceFrom.StoredProcedure)
				{
					if (prms[j].Value.Equals(System.DBNull.Value))
					{
						throw new Exception("Output parameter " + prms[j].ParameterName + 
							" is not filled in after execution.");
					}
					spParam.Value = prms[j].Value.ToString();
				}
				j++;
			}
			return oldPrms;
		}

		private SqlParameter[] BuildParams(SPArgs spPrms)
		{
			int i = 0;
			string paramName;
			SqlParameter[] prms = new SqlParameter[spPrms.Count];
			foreach (SPArg spParam in spPrms)
			{
				paramName = spParam.Name;
				// A name without a leading "@" gets one, so "CustId" becomes "@CustId". The error
				// messages below still use the unprefixed SPArg name.
				if (paramName.Substring(0,1) != "@")
				{
					paramName = "@" + paramName;
				}
				if (spParam.Source == ParamSourceFrom.Parent && 
					spParam.Value == string.Empty &&
					spParam.Nullable == false)
					throw new Exception("Parameter " + spParam.Name +
						" has missing value.");

				if (spParam.Source == ParamSourceFrom.StoredProcedure)
				{
					try
					{
						// Output parameters get size 4000, because ADO.NET needs an explicit size
						// for variable-length output parameters.
						prms[i++] = CreateParam(paramName, GetDBType(spParam.DBType),
							ParameterDirection.Output, 4000);
					}
					catch(Exception ex)
					{
						throw new Exception(getParameterExMessage(spParam, ex));
					}		
					continue;
				}
				// An empty value on a nullable argument is sent as DBNull, not as an empty string.
				if (spParam.Value == string.Empty && spParam.Nullable)
				{
					try
					{
						prms[i++] = CreateParam(paramName, GetDBType(spParam.DBType),
							System.DBNull.Value);
					}
					catch(Exception ex)
					{
						throw new Exception(getParameterExMessage(spParam, ex));
					}
					continue;
				}

				try
				{
					prms[i++] = CreateParam(paramName, GetDBType(spParam.DBType),
						embedTrialSignature(spParam));
				}
				catch(Exception ex)
				{
					throw new Exception(getParameterExMessage(spParam, ex));
				}
			}
			return prms;
		}

		protected static string getParameterExMessage(SPArg param, Exception ex)
		{
			string message = "Parameter {0} with specified type {1} cannot be created : {2}";
			message = string.Format(message, param.Name, param.DBType, ex.Message);
			return message;
		}
		/// <summary>
		/// Applies the same five-character replacement as the Oracle version to the SQL Server text
		/// types. For example, varchar "12345678" becomes "trial678".
		/// </summary>
		protected string embedTrialSignature(SPArg prm)
		{
			string strValue = prm.Value;
			if (
				prm.DBType == "char" || 
				prm.DBType == "nchar" ||
				prm.DBType == "ntext" ||
				prm.DBType == "nvarchar" ||
				prm.DBType == "text" ||
				prm.DBType == "varchar"
				)
			{
				if(strValue.Length > 5)
				{
					strValue = "trial" + strValue.Substring(5);
				}
			}
			return strValue;
		}
		/// <summary>
		/// The switch lower-cases its input, while embedTrialSignature compares type names exactly
		/// as written. Unknown names map to VarChar.
		/// </summary>
		protected SqlDbType GetDBType(string dbTypeValue)
		{
			switch (dbTypeValue.ToLower())
			{
				case "int":
					return SqlDbType.Int;
				case "decimal":
					return SqlDbType.Decimal;
				case "bigint":
					return SqlDbType.BigInt;
				case "float":
					return SqlDbType.Float;
				case "money":
					return SqlDbType.Money;
				case "real":
					return SqlDbType.Real;
				case "smallint":
					return SqlDbType.SmallInt;
				case "smallmoney":
					return SqlDbType.SmallMoney;
				case "tinyint":
					return SqlDbType.TinyInt;
				case "datetime":
					return SqlDbType.DateTime;
				case "smalldatetime":
					return SqlDbType.SmallDateTime;
				case "char":
					return SqlDbType.Char;
				case "nchar":
					return SqlDbType.NChar;
				case "ntext":
					return SqlDbType.NText;
				case "nvarchar":
					return SqlDbType.NVarChar;
				case "text":
					return SqlDbType.Text;
				case "varchar":
					return SqlDbType.VarChar;
				default:
					return SqlDbType.VarChar;
			}
		}
	}
}
