/*
 * Gives derived classes one SQL Server connection that is opened lazily. Each Execute call first
 * goes through Connect, which opens the connection once and, when transactions are enabled, starts
 * the single transaction every later command joins. The caller finishes with Commit or Rollback
 * and then Disconnect. Stored procedure names are the input to all Execute methods here. The
 * CreateParam overloads map empty strings, null and DateTime.MinValue to database null before
 * binding.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Rentania.XMLengine.Lib
{
	///<summary>
	/// 系统数据访问基类（基于System.Data.SqlClient.SqlClient）
	///</summary>
	abstract internal class DABaseSql : IDisposable
	{
		#region Constants
		public const string cnsDEFAULT_STRING_DBVALUE = "";         //默认字符串为空
		public const int cnsERROR_VALUE = -1;              //执行错误返回
		#endregion

		#region Data Members
		// 数据库操作特定变量
		protected string _connectString;
		/// <summary>
		/// Stays null until Connect opens the connection with transactions enabled.
		/// </summary>
		protected SqlTransaction _sqlTransaction = null;    //SqlClent内嵌事务处理类
		protected SqlConnection _sqlConn = null;            //SqlConnect内嵌数据库连接
		/// <summary>
		/// Per instance: the constructor clears it when that instance is built with "0".
		/// </summary>
		protected bool _isTrans = true;              //指示当前连接事务处理方式
		#endregion

		#region Constructor
		///<summary>
		///基类构造函数，保存类需要使用的连接字符串
		///</summary>
		///<param name="connectString">SQL Server 数据库连接串</param>
		public DABaseSql(string connectString, string supportTransaction)
		{
			_connectString = connectString;

			if (_sqlConn == null)
			{
				// New instances always start with a null connection, so this always builds one; it
				// stays closed until Connect.
				_sqlConn = new SqlConnection(connectString);
			}

			// if support transaction?
			if (supportTransaction == "0")
			{
				// Any value other than exactly "0", including null, leaves transactions on.
				_isTrans = false;
			}
		}
		#endregion

		#region Public functions
		///<summary>
		/// 执行事务提交
		/// <summary>
		public void Commit()
		{
			// Requires an earlier Connect with transactions on; until then the transaction field
			// is null.
			if (_isTrans)
			{
				_sqlTransaction.Commit();
			}
		}
		///<summary>
		/// 执行事务回滚
		/// <summary>
		public void Rollback()
		{
			if (_isTrans)
			{
				// Connect starts a fresh transaction only after reopening a closed connection, so
				// after Rollback or Commit the field still holds the ended transaction.
				_sqlTransaction.Rollback();
			}
		}
		///<summary>
		/// 断开数据库连接
		/// <summary>
		public void Disconnect()
		{
			if (_sqlConn.State != ConnectionState.Closed)
			{
				_sqlConn.Close();
			}
			// Once this is null, the instance cannot be used again, since Connect calls State on
			// it without recreating it.
			_sqlConn = null;
		}
		///<summary>
		/// 释放系统数据访问资源（继承自 IDisposable）
		///</summary>
		public void Dispose()
		{
			// Closing the connection also ends a transaction that is still pending.
			if (_sqlConn != null)
			{
				Disconnect();
			}
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建执行存储过程的命令 SqlCommand 对象
		///</summary>
		///<param name="storedProcName">存储过程名称</param>
		///<returns>SqlCommand 的一个实例</returns>
		protected SqlCommand CreateSPCommand(string storedProcName)
		{
			// The caller must assign a connection. The transaction is copied now, so it is only
			// set if Connect ran first.
			SqlCommand sqlCmd = new SqlCommand(storedProcName);
			sqlCmd.CommandType = CommandType.StoredProcedure;


			// if transaction is needed
			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}
			return sqlCmd;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建执行Sql命令的 SqlCommand 对象
		///</summary>
		///<param name="sqlCommand">Sql语句</param>
		///<returns>SqlCommand 的一个实例</returns>
		protected SqlCommand CreateCommand(string sqlCommand)
		{
			// Built like CreateSPCommand, but as SQL text.
			SqlCommand sqlCmd = new SqlCommand(sqlCommand);
			sqlCmd.CommandType = CommandType.Text;


			// if transaction is needed
			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}
			return sqlCmd;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 SqlParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="objValue">参数值(绑定的值)</param>
		///<returns>SqlParameter 的一个实例</returns>
		protected SqlParameter CreateParam(string parameterName, SqlDbType dbType, object objValue)
		{
			SqlParameter parameter = new SqlParameter(parameterName, dbType);
			switch (dbType)
			{
				case SqlDbType.DateTime:
				case SqlDbType.SmallDateTime:
					try
					{
						// Null converts to DateTime.MinValue, so null, MinValue and unconvertible
						// values all reach the database as null.
						if (Convert.ToDateTime(objValue) == DateTime.MinValue)
						{
							parameter.Value = DBNull.Value;
						}
						else
						{
							parameter.Value = objValue;
						}
					}
					catch
					{
						parameter.Value = DBNull.Value;
					}
					break;
				case SqlDbType.BigInt:
				case SqlDbType.Char:
				case SqlDbType.Decimal:
				case SqlDbType.Float:
				case SqlDbType.Int:
				case SqlDbType.Money:
				case SqlDbType.NChar:
				case SqlDbType.NText:
				case SqlDbType.NVarChar:
				case SqlDbType.Real:
				case SqlDbType.SmallInt:
				case SqlDbType.SmallMoney:
				case SqlDbType.Text:
				case SqlDbType.TinyInt:
				case SqlDbType.VarChar:
					try
					{
						// Null converts to "", so for example a Money parameter given "" or null
						// is sent as null, while one given 12.5 keeps 12.5.
						if (Convert.ToString(objValue) == string.Empty)
						{
							parameter.Value = DBNull.Value;
						}
						else
						{
							parameter.Value = objValue;
						}
					}
					catch
					{
						parameter.Value = DBNull.Value;
					}
					break;
				default:
					// Other types, such as Bit or Image, take the caller's value unchanged; null
					// is sent as database null.
					parameter.Value = objValue ?? DBNull.Value;
					break;
			}
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 SqlParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="sourceColumn">Source Column</param>
		///<returns>SqlParameter 的一个实例</returns>
		protected SqlParameter CreateParam(string parameterName,
			SqlDbType dbType, string sourceColumn, DataRowVersion drVersion)
		{
			SqlParameter parameter = new SqlParameter(parameterName, dbType);
			parameter.SourceColumn = sourceColumn;
			parameter.SourceVersion = drVersion;
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 SqlParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="dir">参数类型</param>
		///<param name="prmSize">参数大小</param>
		///<returns>SqlParameter 的一个实例</returns>
		protected SqlParameter CreateParam(string parameterName,
			SqlDbType dbType, ParameterDirection dir, Int32 prmSize)
		{
			SqlParameter parameter = new SqlParameter(parameterName, dbType);
			parameter.Direction = dir;
			// Size bounds variable-length output values such as strings.
			parameter.Size = prmSize;
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 SqlParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="dir">参数类型</param>
		///<returns>SqlParameter 的一个实例</returns>
		protected SqlParameter CreateParam(string parameterName,
			SqlDbType dbType, ParameterDirection dir)
		{
			SqlParameter parameter = new SqlParameter(parameterName, dbType);
			parameter.Direction = dir;
			return parameter;
		}
		///<summary>
		///数据库访问基础类 
		/// 使用提供的参数执行指定的操作，并返回结果的第一行第一列
		///</summary>
		///<param name="queryString">将插入或查询结果的SQL语句</param>
		///<param name="prms">参数数组</param>
		///<returns>object</returns>
		protected object ExecuteScalar(string queryString, SqlParameter[] prms)
		{
			// The string is run as a stored procedure name despite the parameter name.
			SqlCommand sqlCmd = new SqlCommand(queryString, _sqlConn);
			sqlCmd.CommandType = CommandType.StoredProcedure;
			// Added in array order; a null array fails here, before any connection is opened.
			foreach (SqlParameter parameter in prms)
			{
				sqlCmd.Parameters.Add(parameter);
			}
			// Runs before the transaction is assigned so the first call has already begun the
			// transaction this command uses.
			Connect();

			// if transaction is needed
			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}

			object o = sqlCmd.ExecuteScalar();
			return o;
		}
		///<summary>
		///数据库访问基础类
		///  使用提供的参数执行指定的操作，并返回受影响的行数 (int)。
		///</summary>
		///<param name="queryString">将插入或查询结果的 SQL 语句。</param>
		///<param name="prms">参数数组</param>
		///<returns>受影响的行数(int)</returns>
		protected int ExecuteNonQuery(string queryString, SqlParameter[] prms)
		{
			SqlCommand sqlCmd = new SqlCommand(queryString, _sqlConn);
			sqlCmd.CommandType = CommandType.StoredProcedure;
			foreach (SqlParameter parameter in prms)
			{
				sqlCmd.Parameters.Add(parameter);
			}
			Connect();

			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}

			// Returns the server's count of affected rows.
			int ret = sqlCmd.ExecuteNonQuery();
			return ret;
		}
		///<summary>
		///数据库访问基础类
		///  使用提供的参数执行指定的操作，并返回受影响的行数 (DataSet)。
		///</summary>
		///<param name="queryString">将插入或查询结果的 SQL 语句。</param>
		///<param name="prms">参数数组</param>
		///<returns>受影响的行数(DataSet)</returns>
		protected DataSet ExecuteQuery(string queryString, SqlParameter[] prms)
		{
			SqlCommand sqlCmd = new SqlCommand(queryString, _sqlConn);
			sqlCmd.CommandType = CommandType.StoredProcedure;
			DataSet ds = new DataSet("Table");

			int i;
			for (i = 0; i < prms.Length; i++)
			{
				sqlCmd.Parameters.Add(prms[i]);
			}

			SqlDataAdapter a = new SqlDataAdapter();
			Connect();
			// if transaction is needed
			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}
			a.SelectCommand = sqlCmd;
			// Fill keeps an already open connection open, so the transaction stays usable
			// afterwards.
			a.Fill(ds);
			return ds;
		}

		///<summary>
		/// 数据库访问基础类
		/// 使用提供的参数执行指定的操作， 然后返回DataReader
		///</summary>
		/// SELECT语句
		///<param name="queryString">将插入或查询结果的 SQL 语句。</param>
		///<param name="prms">参数数组</param>
		///<returns>SqlDataReader从数据库中读取的SqlDataReader</returns>
		protected SqlDataReader ExecuteQueryReader(string queryString, SqlParameter[] prms)
		{
			SqlCommand sqlCmd = new SqlCommand(queryString, _sqlConn);
			sqlCmd.CommandType = CommandType.StoredProcedure;
			foreach (SqlParameter parameter in prms)
			{
				sqlCmd.Parameters.Add(parameter);
			}

			Connect();

			// if transaction is needed
			if (_isTrans)
			{
				sqlCmd.Transaction = _sqlTransaction;
			}
			// Returned open on the shared connection; it must be closed before another command
			// runs on that connection.
			SqlDataReader reader = sqlCmd.ExecuteReader();

			return reader;
		}
		///<summary>
		/// 数据库访问基础类 
		/// 连接数据库
		///</summary>
		///<param name>null</param>
		protected ConnectionState Connect()
		{
			// A connection that is already open is left alone, so only the first call opens it and
			// begins the transaction.
			if (_sqlConn.State == ConnectionState.Closed)
			{
				_sqlConn.Open();

				if (_isTrans)
				{
					_sqlTransaction = _sqlConn.BeginTransaction();
				}
			}
			return _sqlConn.State;
		}
		#endregion
	}
}
