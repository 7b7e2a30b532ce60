/*
 * Wraps one Oracle connection for derived data-access classes. The constructor only builds the
 * connection. The first Execute call goes through Connect, which opens it and, when transactions
 * are on, begins one transaction. Every later command on the instance joins that transaction until
 * the caller ends it with Commit or Rollback and then calls Disconnect. All Execute methods treat
 * their string as a stored procedure name, except the one-argument ExecuteQuery, which runs it as
 * SQL text. The CreateParam overloads build input, output or source-column parameters, and turn
 * empty or minimum values into database nulls.
 */
using System;
using System.Data;
using System.Data.OracleClient;

namespace Rentania.XMLengine.Lib
{
	///<summary>
	/// 系统数据访问基类（基于System.Data.OracleClient.OracleClient）
	///</summary>
	abstract internal class DABaseOra : IDisposable
	{
		#region Constants
		public const string cnsDEFAULT_STRING_DBVALUE = "";         //默认字符串为空
		public const int cnsERROR_VALUE = -1;              //执行错误返回
		#endregion


		#region Data Members
		// 数据库操作特定变量
		protected string _connectString;
		/// <summary>
		/// Only Connect sets this, so it stays null until the connection has been opened with
		/// transactions on.
		/// </summary>
		protected OracleTransaction _oraTransaction = null;    //OracleClent内嵌事务处理类
		protected OracleConnection _oraConn = null;            //OracleConnect内嵌数据库连接
		/// <summary>
		/// Per instance: the constructor sets it to false when that instance is built with "0".
		/// </summary>
		protected bool _isTrans = true;                 //指示当前连接事务处理方式
		#endregion


		#region Constructor
		///<summary>
		///基类构造函数，保存类需要使用的连接字符串
		///</summary>
		///<param name="connectString">Oracle 数据库连接串</param>
		public DABaseOra(string connectString, string supportTransaction)
		{
			_connectString = connectString;

			// A new instance always starts with a null field, so a fresh connection object is
			// built here; it is not opened until Connect runs.
			if (_oraConn == null)
			{
				_oraConn = new OracleConnection(connectString);
			}

			// if support transaction?
			if (supportTransaction == "0")
			{
				// Only the exact string "0" turns transactions off; null, "" or any other value
				// leaves them on.
				_isTrans = false;
			}
		}
		#endregion


		#region Public functions
		///<summary>
		/// 释放系统数据访问资源（继承自 IDisposable）
		///</summary>
		public void Dispose()
		{
			// Closing the connection also ends a transaction that is still pending.
			if (_oraConn != null)
			{
				Disconnect();
			}
		}
		///<summary>
		/// 执行事务提交
		/// <summary>
		public void Commit()
		{
			// Assumes Connect has already run with transactions on; before that the transaction
			// field is still null.
			if (_isTrans)
			{
				_oraTransaction.Commit();
			}
		}
		///<summary>
		/// 执行事务回滚
		/// <summary>
		public void Rollback()
		{
			// Same precondition as Commit. After either call the field still refers to the
			// finished transaction, and Connect begins a new one only when it reopens a closed
			// connection.
			if (_isTrans)
			{
				_oraTransaction.Rollback();
			}
		}
		///<summary>
		/// 断开数据库连接
		/// <summary>
		public void Disconnect()
		{
			if (_oraConn.State != ConnectionState.Closed)
			{
				_oraConn.Close();
			}
			// With the field cleared, this instance cannot reconnect, because Connect and the
			// Execute methods read _oraConn without rebuilding it.
			_oraConn = null;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建执行存储过程的命令 OracleCommand 对象
		///</summary>
		///<param name="storedProcName">存储过程名称</param>
		///<returns>OracleCommand 的一个实例</returns>
		protected OracleCommand CreateSPCommand(string storedProcName)
		{
			// No connection is attached, so the caller must set one before running the command.
			OracleCommand oraCmd = new OracleCommand(storedProcName);
			oraCmd.CommandType = CommandType.StoredProcedure;

			// if transaction is needed
			if (_isTrans)
			{
				// The transaction is read now, not at execution, so the command joins a live
				// transaction only if Connect ran before this call.
				oraCmd.Transaction = _oraTransaction;
			}

			return oraCmd;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建执行Sqlccommand命令的 OracleCommand 对象
		///</summary>
		///<param name="sqlCommand">OracleCommand语句</param>
		///<returns>OracleCommand 的一个实例</returns>
		protected OracleCommand CreateCommand(string sqlCommand)
		{
			// Same as CreateSPCommand but for SQL text: no connection is attached and the
			// transaction is captured when the command is built.
			OracleCommand oraCmd = new OracleCommand(sqlCommand);
			oraCmd.CommandType = CommandType.Text;
			// if transaction is needed
			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}
			return oraCmd;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 OracleParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="objValue">参数值(绑定的值)</param>
		///<returns>OracleParameter 的一个实例</returns>
		protected OracleParameter CreateParam(string parameterName, OracleType dbType, object objValue)
		{
			// Types not listed in the switch keep the caller's value unchanged.
			object newValue = objValue;

			switch (dbType)
			{
				case OracleType.DateTime:
					try
					{
						// Convert.ToDateTime(null) yields DateTime.MinValue, so both null and
						// MinValue are sent as database null. A value that cannot be converted,
						// such as "abc", also ends up null through the catch.
						if (Convert.ToDateTime(objValue) == DateTime.MinValue)
						{
							newValue = DBNull.Value;
						}
						else
						{
							newValue = objValue;
						}
					}
					catch
					{
						newValue = DBNull.Value;
					}
					break;
				case OracleType.Char:
				case OracleType.LongRaw:
				case OracleType.LongVarChar:
				case OracleType.NChar:
				case OracleType.NVarChar:
				case OracleType.VarChar:
				case OracleType.SByte:
				case OracleType.Int16:
				case OracleType.Int32:
				case OracleType.Float:
				case OracleType.Double:
					try
					{
						// Convert.ToString(null) yields an empty string, so null and "" both
						// become database null. For example, an Int32 parameter given "" is sent
						// as null, while one given 5 is sent as 5.
						if (Convert.ToString(objValue) == string.Empty)
						{
							newValue = DBNull.Value;
						}
						else
						{
							newValue = objValue;
						}
					}
					catch
					{
						newValue = DBNull.Value;
					}
					break;
				default:
					break;
			}

			// The long constructor sets direction Input, size 0 and an empty source column, and
			// only Value is replaced afterwards, so this overload always makes an input parameter.
			OracleParameter parameter = new OracleParameter(parameterName, dbType, 0, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, DBNull.Value);
			parameter.Value = newValue;
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 OracleParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="sourceColumn">Source Column</param>
		///<returns>OracleParameter 的一个实例</returns>
		protected OracleParameter CreateParam(string parameterName,
			OracleType dbType, string sourceColumn, DataRowVersion drVersion)
		{
			// Same defaults, with the source column and row version replaced so a data adapter
			// takes the value from that DataRow column.
			OracleParameter parameter = new OracleParameter(parameterName, dbType, 0, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, DBNull.Value);
			parameter.SourceColumn = sourceColumn;
			parameter.SourceVersion = drVersion;
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 OracleParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="dir">参数类型</param>
		///<param name="prmSize">参数大小</param>
		///<returns>OracleParameter 的一个实例</returns>
		protected OracleParameter CreateParam(string parameterName,
			OracleType dbType, ParameterDirection dir, Int32 prmSize)
		{
			// Starts as Input and is switched to the requested direction. Size is given for
			// parameters such as output strings, whose returned length must be known.
			OracleParameter parameter = new OracleParameter(parameterName, dbType, 0, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, DBNull.Value);
			parameter.Direction = dir;
			parameter.Size = prmSize;
			return parameter;
		}
		///<summary>
		/// 数据库访问基础类
		/// 创建 OracleParameter 对象
		///</summary>
		///<param name="parameterName">参数名称</param>
		///<param name="dir">参数类型</param>
		///<returns>OracleParameter 的一个实例</returns>
		protected OracleParameter CreateParam(string parameterName,
			OracleType dbType, ParameterDirection dir)
		{
			OracleParameter parameter = new OracleParameter(parameterName, dbType, 0, ParameterDirection.Input, false, 0, 0, "", DataRowVersion.Current, DBNull.Value);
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
		protected object ExecuteScalar(string queryString, OracleParameter[] prms)
		{
			// Despite the parameter name, the string is run as a stored procedure name, not as SQL
			// text.
			OracleCommand oraCmd = new OracleCommand(queryString, _oraConn);
			oraCmd.CommandType = CommandType.StoredProcedure;
			// Parameters are added in array order. An empty array is fine, but a null array fails
			// in this loop before any connection is opened.
			foreach (OracleParameter parameter in prms)
			{
				oraCmd.Parameters.Add(parameter);
			}
			// Connect runs before the transaction is attached, so a first call opens the
			// connection and begins the transaction this command then joins.
			Connect();

			// if transaction is needed
			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}

			// Returns the first column of the first row, or null when the procedure yields no
			// rows.
			object o = oraCmd.ExecuteScalar();
			return o;
		}
		///<summary>
		///数据库访问基础类
		///  使用提供的参数执行指定的操作，并返回受影响的行数 (int)。
		///</summary>
		///<param name="queryString">将插入或查询结果的 SQL 语句。</param>
		///<param name="prms">参数数组</param>
		///<returns>受影响的行数(int)</returns>
		protected int ExecuteNonQuery(string queryString, OracleParameter[] prms)
		{
			OracleCommand oraCmd = new OracleCommand(queryString, _oraConn);
			oraCmd.CommandType = CommandType.StoredProcedure;
			foreach (OracleParameter parameter in prms)
			{
				oraCmd.Parameters.Add(parameter);
			}
			Connect();

			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}

			int ret = oraCmd.ExecuteNonQuery();
			return ret;
		}
		///<summary>
		///数据库访问基础类
		///  使用提供的参数执行指定的操作，并返回受影响的行数 (DataSet)。
		///</summary>
		///<param name="queryString">将插入或查询结果的 SQL 语句。</param>
		///<param name="prms">参数数组</param>
		///<returns>受影响的行数(DataSet)</returns>
		protected DataSet ExecuteQuery(string queryString, OracleParameter[] prms)
		{
			OracleCommand oraCmd = new OracleCommand(queryString, _oraConn);
			oraCmd.CommandType = CommandType.StoredProcedure;
			// The DataSet is named "Table"; Fill adds the result tables inside it.
			DataSet ds = new DataSet("Table");

			int i;
			for (i = 0; i < prms.Length; i++)
			{
				oraCmd.Parameters.Add(prms[i]);
			}

			OracleDataAdapter a = new OracleDataAdapter();
			Connect();
			// if transaction is needed
			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}
			a.SelectCommand = oraCmd;
			// Fill leaves an already open connection open, so the connection and any transaction
			// stay live for later calls.
			a.Fill(ds);
			return ds;
		}
		///<summary>
		/// 数据库访问基础类
		/// 使用提供的参数执行指定的操作，并返回受影响的行数 (DataSet)。
		///</summary>
		/// SELECT语句
		///<param name="queryString">The S查询字符串</param>
		///<returns>DataSet数据集</returns>
		protected DataSet ExecuteQuery(string queryString)
		{
			// Unlike the other Execute methods, this overload runs the string as SQL text and
			// takes no parameters.
			OracleCommand oraCmd = new OracleCommand(queryString, _oraConn);
			oraCmd.CommandType = CommandType.Text;
			DataSet ds = new DataSet("Table");
			OracleDataAdapter a = new OracleDataAdapter();
			Connect();
			// if transaction is needed
			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}
			a.SelectCommand = oraCmd;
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
		///<returns>OracleDataReader从数据库中读取的OracleDataReader</returns>
		protected OracleDataReader ExecuteQueryReader(string queryString, OracleParameter[] prms)
		{
			OracleCommand oraCmd = new OracleCommand(queryString, _oraConn);
			oraCmd.CommandType = CommandType.StoredProcedure;
			foreach (OracleParameter parameter in prms)
			{
				oraCmd.Parameters.Add(parameter);
			}

			Connect();

			// if transaction is needed
			if (_isTrans)
			{
				oraCmd.Transaction = _oraTransaction;
			}
			// The reader is returned open on the shared connection, and the caller is responsible
			// for closing it.
			OracleDataReader reader = oraCmd.ExecuteReader();

			return reader;
		}
		///<summary>
		/// 数据库访问基础类 
		/// 连接数据库
		///</summary>
		///<param name>null</param>
		protected ConnectionState Connect()
		{
			// Only a closed connection is opened. The first call opens it and begins the
			// transaction, later calls reuse both, and an already open connection is left as it
			// is.
			if (_oraConn.State == ConnectionState.Closed)
			{
				_oraConn.Open();

				if (_isTrans)
				{
					_oraTransaction = _oraConn.BeginTransaction();
				}
			}
			return _oraConn.State;
		}
		#endregion
	}
}
