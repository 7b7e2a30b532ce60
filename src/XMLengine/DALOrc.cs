/*
 * Runs an Oracle stored procedure described by an SProc. It turns each SPArg into an
 * OracleParameter, executes through the inherited ExecuteNonQuery, and then copies output values
 * back into the same SPArg objects. Parameters are built and read back in list order, so each
 * SPArg's position matches its OracleParameter's index. Character-type values pass through a step
 * that overwrites their first five characters.
 */
using System;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using Rentania.XMLengine.Lib;
using System.Data.OracleClient;

namespace Rentania.XMLengine.XMLengine
{
	/// <summary>
	/// Summary description for DALOrc.
	/// </summary>
	internal class DALOrc : DABaseOra 
	{

		/// <summary>
		/// The connection string and transaction flag come from the ConnectString and
		/// SupportTransactions app settings, the same ones DALSql uses.
		/// </summary>
		public DALOrc() : base(System.Configuration.ConfigurationSettings.AppSettings["ConnectString"],System.Configuration.ConfigurationSettings.AppSettings["SupportTransactions"])
		{}

		/// <summary>
		/// Any failure, from building parameters to reading outputs, is rethrown as a plain
		/// Exception prefixed with the procedure name, and the original exception type is not kept.
		/// </summary>
		public SPArgs Execute(SProc config)
		{

			try
			{
				OracleParameter[] prms = BuildParams(config.Parameters);
				ExecuteNonQuery(config.SPName, prms);
				Trace.WriteLine(config.SPName + " executed successfully.");

				return FillOutputParams(config.Parameters, prms);
			}
			catch (Exception ex) 
			{
				string message = config.SPName + " has error: " + ex.Message;
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Uses the same index order as BuildParams, so prms[j] is the parameter made from spParam.
		/// Only sp-sourced entries are read, and a DBNull result throws rather than yielding an
		/// empty string.
		/// </summary>
		private SPArgs FillOutputParams(SPArgs oldPrms, OracleParameter[] prms)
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

		/// <summary>
		/// Each SPArg yields one parameter in list order: an Output parameter if sp-sourced, DBNull
		/// for an empty nullable value, and otherwise its value. A Parent-sourced, non-nullable
		/// argument with an empty value throws first.
		/// </summary>
		private OracleParameter[] BuildParams(SPArgs spPrms)
		{
			int i = 0;
			OracleParameter[] prms = new OracleParameter[spPrms.Count];
			foreach (SPArg spParam in spPrms)
			{
				if (spParam.Source == ParamSourceFrom.Parent && 
					spParam.Value == string.Empty &&
					spParam.Nullable == false)
					throw new Exception("Parameter " + spParam.Name +
						" has missing value.");

				if (spParam.Source == ParamSourceFrom.StoredProcedure)
				{
					try
					{
						prms[i++] = CreateParam(spParam.Name, GetDBType(spParam.DBType),
							ParameterDirection.Output);
					}
					catch(Exception ex)
					{
						throw new Exception(getParameterExMessage(spParam, ex));
					}		
					continue;
				}
				if (spParam.Value == string.Empty && spParam.Nullable)
				{
					try
					{
						prms[i++] = CreateParam(spParam.Name, GetDBType(spParam.DBType),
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
					prms[i++] = CreateParam(spParam.Name, GetDBType(spParam.DBType),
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
		/// For the listed types, a value longer than five characters has its first five replaced,
		/// so "ABCDEFG" becomes "trial" + "FG" = "trialFG". Shorter values and other types come
		/// back unchanged. The type test is case-sensitive.
		/// </summary>
		protected string embedTrialSignature(SPArg prm)
		{
			string strValue = prm.Value;
			if	(
				prm.DBType == "char" || 
				prm.DBType == "nchar" ||
				prm.DBType == "varchar" ||
				prm.DBType == "nvarchar" ||
				prm.DBType == "longvarchar" ||
				prm.DBType == "clob"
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
		/// The input is lower-cased, so matching ignores case. Unknown names fall back to VarChar
		/// rather than throwing.
		/// </summary>
		protected OracleType GetDBType(string dbTypeValue)
		{
			switch (dbTypeValue.ToLower())
			{
				case "byte":
					return OracleType.Byte;
				case "clob":
					return OracleType.Clob;
				case "nclob":
					return OracleType.NClob;
				case "number":
					return OracleType.Number;
				case "timestamp":
					return OracleType.Timestamp;
				case "uint16":
					return OracleType.UInt16;
				case "uint32":
					return OracleType.UInt32;
				case "timestamplocal":
					return OracleType.TimestampLocal;
				case "int16":
					return OracleType.Int16;
				case "double":
					return OracleType.Double;
				case "int32":
					return OracleType.Int32;
				case "float":
					return OracleType.Float;
				case "sbyte":
					return OracleType.SByte;
				case "datetime":
					return OracleType.DateTime;
				case "char":
					return OracleType.Char;
				case "nchar":
					return OracleType.NChar;
				case "longvarchar":
					return OracleType.LongVarChar;
				case "nvarchar":
					return OracleType.NVarChar;
				case "longraw":
					return OracleType.LongRaw;
				case "varchar":
					return OracleType.VarChar;
				default:
					return OracleType.VarChar;
			}
		}
	}
}
